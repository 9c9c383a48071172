/*
 * Shows one numbered step of a guide: a number image, a prompt and a diagram image. Each property
 * setter stores the value in its field and immediately writes it into the matching named element,
 * and the getters return the field. NeedPromptL switches between the plain prompt text and an
 * alternate prompt grid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelraNex.Views
{
    /// <summary>
    /// UC_StepPrompt.xaml 的交互逻辑
    /// </summary>
    public partial class UC_StepPrompt : UserControl
    {
        /// <summary>
        /// The backing fields mirror what was last assigned. They are not read back from the
        /// elements, so changes made to the elements directly are not reflected by the getters.
        /// </summary>
        private ImageSource _numImage;
        private string _prompt;
        private bool _needPromptL;
        private ImageSource _diagram;

        public UC_StepPrompt()
        {
            InitializeComponent();
        }

        public ImageSource NumImage
        {
            get { return _numImage; }
            set 
            { 
                _numImage = value;
                ig_Num.Source = _numImage;
            }
        }

        /// <summary>
        /// The text goes only to tb_prompt, so it is visible only while NeedPromptL is false.
        /// </summary>
        public string Prompt
        {
            get { return _prompt; }
            set 
            { 
                _prompt = value;
                tb_prompt.Text = _prompt;
            }
        }

        public bool NeedPromptL
        {
            get { return _needPromptL; }
            set 
            { 
                _needPromptL = value;
                if (_needPromptL)
                {
                    // Hidden rather than Collapsed keeps each element's layout space, so toggling
                    // does not reflow the surrounding layout.
                    tb_prompt.Visibility = Visibility.Hidden;
                    gd_promptL.Visibility = Visibility.Visible;
                }
                else
                {
                    tb_prompt.Visibility = Visibility.Visible;
                    gd_promptL.Visibility = Visibility.Hidden;
                }
            }
        }
       
        public ImageSource Diagram
        {
            get { return _diagram; }
            set 
            { 
                _diagram = value;
                ig_Diagram.Source = _diagram;
            }
        }
    }
}
