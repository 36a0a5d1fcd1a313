/*
 * Backs a header view, giving its base only a fixed title.
 */
namespace CalvoVia.ViewModels
{

    public class Dyn_HeaderVM : BaseViewModel
    {



        public Dyn_HeaderVM()
        {
            Title = "Dyn_Header";

        }



    }

}
