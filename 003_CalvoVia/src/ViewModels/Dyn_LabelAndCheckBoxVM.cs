/*
 * Backs a label-and-checkbox view with a title and one label text; the class keeps no checkbox
 * value of its own.
 */
namespace CalvoVia.ViewModels
{
    public class Dyn_LabelAndCheckBoxVM : BaseViewModel
    {

        string _labelText = string.Empty;

        public Dyn_LabelAndCheckBoxVM()
        {
            Title = "Dyn_LabelAndCheckBoxVM";
            LabelText = "Label1";
        }


        public string LabelText
        {

            get { return _labelText; }
            // Routes the new value through the base SetProperty helper instead of writing the
            // field directly.
            set { SetProperty(ref _labelText, value); }
        }



    }

}
