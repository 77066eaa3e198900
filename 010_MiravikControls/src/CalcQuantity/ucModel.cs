/*
 * Holds only the labels and text boxes built by its designer, with no behaviour.
 */
using System.Windows.Forms;

namespace Miravik.Controls.CalcQuantity
{
    public partial class ucModel : UserControl
    {
        public ucModel()
        {
            InitializeComponent();
        }
    }
}
