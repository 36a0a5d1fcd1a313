/*
 * Carries only a title, "Dyn_PhotoGroupCard", set in the constructor.
 */
namespace CalvoVia.ViewModels
{
  public class Dyn_PhotoGroupCardVM : BaseViewModel
  {
    public Dyn_PhotoGroupCardVM()
    {
      Title = "Dyn_PhotoGroupCard";
    }
  }
}
