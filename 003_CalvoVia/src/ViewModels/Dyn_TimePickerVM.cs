/*
 * Carries only a title, "Dyn_TimePicker", set in the constructor.
 */
namespace CalvoVia.ViewModels
{
  public class Dyn_TimePickerVM : BaseViewModel
  {
    public Dyn_TimePickerVM()
    {
      Title = "Dyn_TimePicker";
    }
  }
}
