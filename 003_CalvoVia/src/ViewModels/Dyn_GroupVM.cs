/*
 * Backs a group view with a title and one label text, both set to fixed starting values by the
 * constructor.
 */
namespace CalvoVia.ViewModels
{

    public class Dyn_GroupVM : BaseViewModel
    {

        /// <summary>
        /// Starts as an empty string, so the getter has a value even before the constructor assigns
        /// one.
        /// </summary>
        string _labelText = string.Empty;

        public Dyn_GroupVM()
        {
            Title = "Dyn_Group";
            LabelText = "grouptopleft grouptopleft  grouptopleft  grouptopleft ";
        }


        public string LabelText
        {

            get { return _labelText; }
            set { SetProperty(ref _labelText, value); }
        }



    }

}
