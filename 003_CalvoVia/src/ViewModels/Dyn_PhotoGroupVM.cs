/*
 * Carries only a title, "Dyn_PhotoGroup", set in the constructor.
 */
namespace CalvoVia.ViewModels
{
  public class Dyn_PhotoGroupVM : BaseViewModel
  {
    public Dyn_PhotoGroupVM()
    {
      Title = "Dyn_PhotoGroup";
    }
  }
}
