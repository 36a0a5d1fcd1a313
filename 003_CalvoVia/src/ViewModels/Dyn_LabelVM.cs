/*
 * Holds one label caption. It is set to "Label1" on construction and updated through the base
 * class's SetProperty.
 */
namespace CalvoVia.ViewModels
{
  public class Dyn_LabelVM : BaseViewModel
  {
    public Dyn_LabelVM()
        {
      Title     = "Dyn_Label";
      LabelText = "Label1";
    }

    private string _labelText = string.Empty;
    public string LabelText
    {
        get { return _labelText; }
        set { SetProperty(ref _labelText, value);  }

    }
  }
}
