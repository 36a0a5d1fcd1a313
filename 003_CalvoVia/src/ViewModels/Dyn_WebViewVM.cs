/*
 * Carries only a title, "Dyn_WebView", set in the constructor.
 */
namespace CalvoVia.ViewModels
{
  public class Dyn_WebViewVM : BaseViewModel
  {
    public Dyn_WebViewVM()
    {
      Title = "Dyn_WebView";
    }
  }
}
