/*
 * A tappable button with an icon and either one or two lines of text. SetText chooses simple mode,
 * a single centred text block, when line2 is null or empty, and two-line mode otherwise, clearing
 * the blocks of the unused mode. A tap raises OnEditPressed, and the grid shrinks by 6 while a
 * manipulation is in progress.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AlbumUserControl
{
    public sealed partial class EditButtonControl : UserControl
    {
        public delegate void OnEditPressedHandler();
        public event OnEditPressedHandler OnEditPressed;

        public EditButtonControl()
        {
            this.InitializeComponent();
        }

        public void SetText(string line1, string line2)
        {
            if(line1 == null)
            {
                line1 = "";
            }

            if (line2 == null || line2 == "")
            {
                // Simple mode
                EditTextLine2.Text = "";
                EditTextLine1.Text = "";
                EditTextSimple.Text = line1;
            }
            else
            {
                // Normal mode
                EditTextSimple.Text = "";

                EditTextLine2.Text = line2;
                EditTextLine1.Text = line1;
            }
        }

        public string TextLine1 { get { if(EditTextSimple.Text != "") return EditTextSimple.Text; else return EditTextLine1.Text; } private set{}}
        public string TextLine2 { get { return EditTextLine2.Text;} private set { } }

        public ImageSource Icon
        {
            set
            {
                EditIcon.Source = value;
            }
        }

        private void OnEditTapped(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (OnEditPressed != null)
            {
                OnEditPressed();
            }
        }

        private void onManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            // Shrinks to 56 while pressed; onManipulationCompleted restores the 62 stored in
            // m_NormalHeight.
            EditGrid.Height = m_NormalHeight - 6; // Shrink grid while pressed
        }

        private void onManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            EditGrid.Height = m_NormalHeight;
        }

        private double m_NormalHeight = 62;
    }
}
