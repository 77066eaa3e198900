/*
 * Holds integer tallies of slides, shapes, tables, hidden background pictures and shapes, and
 * failures, set and read by callers.
 */
namespace BraneRen.Component
{
    public class PrintVersionResult
    {
        public int SlideCount { get; set; }
        public int ShapeCount { get; set; }
        public int TableCount { get; set; }
        public int HiddenBackgroundPictureCount { get; set; }
        public int HiddenBackgroundShapeCount { get; set; }
        public int FailureCount { get; set; }
    }
}
