/*
 * Holds a single editor string that starts empty and is stored through the base class's
 * SetProperty.
 */
namespace CalvoVia.ViewModels
{
  public class Dyn_MemoVM : BaseViewModel
  {
    public Dyn_MemoVM()
        {
      Title      = "Dyn_Memo";
      EditorText = "";
    }

    private string _editorText = string.Empty;
    public string EditorText
    {
        get { return _editorText; }
        set { SetProperty(ref _editorText, value);  }

    }
  }
}
