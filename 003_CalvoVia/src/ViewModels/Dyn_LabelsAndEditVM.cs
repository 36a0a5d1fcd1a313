/*
 * Holds two label captions, "Label1" and "Label2", and an editor value that starts empty. Each
 * setter passes its backing field to the base class's SetProperty.
 */
namespace CalvoVia.ViewModels
{
  public class Dyn_LabelsAndEditVM : BaseViewModel
  {
    public Dyn_LabelsAndEditVM()
        {
      Title      = "Dyn_LabelsAndEdit";
      Label1Text = "Label1";
      Label2Text = "Label2";
      EditorText = "";
    }

    /// <summary>
    /// These backing fields start empty, but the constructor overwrites all three through their
    /// setters.
    /// </summary>
    private string _label1text = string.Empty;
    public string Label1Text
    {
        get { return _label1text; }
        set { SetProperty(ref _label1text, value);  }

    }

    private string _label2text = string.Empty;
    public string Label2Text
    {
        get { return _label2text; }
        set { SetProperty(ref _label2text, value);  }

    }

    private string _editorText = string.Empty;
    public string EditorText
    {
        get { return _editorText; }
        set { SetProperty(ref _editorText, value); }
    }
  }
}
