/*
 * Carries only a title, "Dyn_Signature", set in the constructor.
 */
namespace CalvoVia.ViewModels
{
  public class Dyn_SignatureVM : BaseViewModel
  {
    public Dyn_SignatureVM()
    {
      Title = "Dyn_Signature";
    }
  }
}
