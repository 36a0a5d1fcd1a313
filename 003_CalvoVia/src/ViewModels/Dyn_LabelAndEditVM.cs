/*
 * Backs a view that pairs a label with editable text. The constructor sets a title, a sample label
 * and an empty edit value. Both texts are written through the base SetProperty helper.
 */
using CalvoVia.ViewModels;

namespace CalvoVia.ViewModels
{
    public class Dyn_LabelAndEditVM : BaseViewModel
    {


        string _labelText = string.Empty;
        string _editText = string.Empty;


        public Dyn_LabelAndEditVM()
        {
            Title = "Dyn_LabelAndEdit";
            LabelText = "Some Short Text";
            EditText = "";
        }


        public string LabelText
        {

            get { return _labelText; }
            set { SetProperty(ref _labelText, value); }
        }

        /// <summary>
        /// Holds the editable text, which starts as an empty string and is replaced on each set.
        /// </summary>
        public string EditText
        {

            get { return _editText; }
            set { SetProperty(ref _editText, value); }
        }

    }

}
