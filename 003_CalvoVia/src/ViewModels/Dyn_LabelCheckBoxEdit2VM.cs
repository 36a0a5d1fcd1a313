/*
 * Backs a view that combines a label with an editor. The constructor sets a title, a placeholder
 * label and an empty editor value. Both texts are written through the base SetProperty helper.
 */
using CalvoVia.ViewModels;

namespace CalvoVia.ViewModels
{
    public class Dyn_LabelCheckBoxEdit2VM : BaseViewModel
    {


        string _labelText = string.Empty;
        string _editorText = string.Empty;


        public Dyn_LabelCheckBoxEdit2VM()
        {
            Title = "Dyn_LabelCheckBoxEdit2VM";
            LabelText = "Label1";
            EditorText = "";
        }


        public string LabelText
        {

            get { return _labelText; }
            set { SetProperty(ref _labelText, value); }
        }

        /// <summary>
        /// Holds the editor's text, which starts empty and is replaced on each set.
        /// </summary>
        public string EditorText
        {

            get { return _editorText; }
            set { SetProperty(ref _editorText, value); }
        }
    }

}
