/*
 * Holds two bindable strings: a label caption that starts as "Label1" and an editor value that
 * starts empty. Each is stored through the base class's SetProperty.
 */
namespace CalvoVia.ViewModels
{
  public class Dyn_LabelCheckBoxEditVM : BaseViewModel
  {
    public Dyn_LabelCheckBoxEditVM()
        {
      Title          = "Dyn_LabelCheckBoxEditVM";
      LabelText      = "Label1";
      EditorText     = "";
    }

    private string _labelText = string.Empty;
    public string LabelText
    {
        get { return _labelText; }
        set { SetProperty(ref _labelText, value);  }

    }

    private string _editorText = string.Empty;
    public string EditorText
    {
        get { return _editorText; }
        set { SetProperty(ref _editorText, value);  }

    }
  }
}
