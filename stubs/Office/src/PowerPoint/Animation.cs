// Stands in for Microsoft PowerPoint's interop animation objects (PowerPoint is a Windows host program that
// is not available here): a slide's time line with its main sequence of effects, each effect with its
// shape, kind, timing and parameters, kept in order in memory (nothing is played).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public partial class TimeLine
    {
        private readonly Slide _slide;

        internal TimeLine(Slide slide) { _slide = slide; }

        public Sequence MainSequence => new Sequence(_slide);
    }

    /// <summary>The slide's effects in the order they play.</summary>
    public partial class Sequence : IEnumerable
    {
        private readonly Slide _slide;

        internal Sequence(Slide slide) { _slide = slide; }

        public int Count => _slide.Effects.Count;

        [IndexerName("_Default")]
        public Effect this[int Index] => Item(Index);

        public Effect Item(int Index) => _slide.Effects.ElementAtOrDefault(Index - 1) ?? throw new COMException("没有第 " + Index + " 个动画效果。");

        /// <summary>Adds an effect on a shape of this slide at Index (-1 = at the end).</summary>
        public Effect AddEffect(Shape Shape, MsoAnimEffect effectId, MsoAnimateByLevel Level = MsoAnimateByLevel.msoAnimateLevelNone,
            MsoAnimTriggerType trigger = MsoAnimTriggerType.msoAnimTriggerOnPageClick, int Index = -1)
        {
            if (Shape == null) throw new ArgumentNullException(nameof(Shape));
            if (Shape.Tree.Slide != _slide) throw new COMException("只能为本幻灯片上的形状添加动画: " + Shape.Name);
            // The Level argument is never stored or used here, whereas PowerPoint uses it to
            // animate the shape's text paragraph by paragraph down to that outline level.
            var effect = new Effect(_slide, Shape, effectId);
            effect.Timing.TriggerType = trigger;
            if (Index < 1 || Index > _slide.Effects.Count) _slide.Effects.Add(effect);
            else _slide.Effects.Insert(Index - 1, effect);
            return effect;
        }

        public Effect FindFirstAnimationFor(Shape Shape) => _slide.Effects.FirstOrDefault(e => e.ShapeObject == Shape);

        public IEnumerator GetEnumerator() => _slide.Effects.ToList().GetEnumerator();
    }

    public partial class Effect
    {
        private readonly Slide _slide;
        internal readonly Shape ShapeObject;

        internal Effect(Slide slide, Shape shape, MsoAnimEffect type)
        {
            _slide = slide;
            ShapeObject = shape;
            EffectType = type;
            Timing = new Timing();
            EffectParameters = new EffectParameters();
        }

        public Shape Shape => ShapeObject;
        public MsoAnimEffect EffectType { get; set; }
        public Timing Timing { get; private set; }
        public EffectParameters EffectParameters { get; private set; }
        public MsoTriState Exit { get; set; } = MsoTriState.msoFalse;
        public int Index => _slide.Effects.IndexOf(this) + 1;
        public string DisplayName => ShapeObject.Name + ": " + EffectType.ToString().Replace("msoAnimEffect", "");

        public void Delete() => _slide.Effects.Remove(this);

        public void MoveTo(int toPos)
        {
            _slide.Effects.Remove(this);
            _slide.Effects.Insert(Math.Max(0, Math.Min(toPos - 1, _slide.Effects.Count)), this);
        }

        internal Effect CloneFor(Slide slide, Shape shape) => new Effect(slide, shape, EffectType)
        {
            Exit = Exit,
            Timing = Timing.Clone(),
            EffectParameters = EffectParameters.Clone()
        };
    }

    public partial class Timing
    {
        public float Duration { get; set; } = 0.5f;
        public float TriggerDelayTime { get; set; }
        public MsoAnimTriggerType TriggerType { get; set; } = MsoAnimTriggerType.msoAnimTriggerOnPageClick;
        public float Speed { get; set; } = 1;
        public float Accelerate { get; set; }
        public float Decelerate { get; set; }
        public int RepeatCount { get; set; } = 1;
        public MsoTriState AutoReverse { get; set; } = MsoTriState.msoFalse;
        public MsoTriState SmoothStart { get; set; } = MsoTriState.msoFalse;
        public MsoTriState SmoothEnd { get; set; } = MsoTriState.msoFalse;

        internal Timing Clone() => (Timing)MemberwiseClone();
    }

    public partial class EffectParameters
    {
        public MsoAnimDirection Direction { get; set; } = MsoAnimDirection.msoAnimDirectionNone;
        public float Amount { get; set; }
        public float Size { get; set; }
        public MsoTriState Relative { get; set; } = MsoTriState.msoFalse;

        internal EffectParameters Clone() => (EffectParameters)MemberwiseClone();
    }
}
