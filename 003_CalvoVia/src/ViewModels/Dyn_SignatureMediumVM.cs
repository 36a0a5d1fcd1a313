/*
 * Carries only a title, "Dyn_SignatureMedium", set in the constructor.
 */
namespace CalvoVia.ViewModels
{
  public class Dyn_SignatureMediumVM : BaseViewModel
  {
    public Dyn_SignatureMediumVM()        {
      Title = "Dyn_SignatureMedium";
    }
  }
}
