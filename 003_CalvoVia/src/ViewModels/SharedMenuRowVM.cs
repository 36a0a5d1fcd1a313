/*
 * Holds one label caption that starts as "Label1" and is stored through the base class's
 * SetProperty, under the title "SharedMenuRow".
 */
namespace CalvoVia.ViewModels
{
  public class SharedMenuRowVM : BaseViewModel
  {
    public SharedMenuRowVM()
        {
      Title      = "SharedMenuRow";
      Label1Text = "Label1";
    }

    private string _label1Text = string.Empty;
    public string Label1Text
    {
        get { return _label1Text; }
        set { SetProperty(ref _label1Text, value);  }

    }

  }
}
