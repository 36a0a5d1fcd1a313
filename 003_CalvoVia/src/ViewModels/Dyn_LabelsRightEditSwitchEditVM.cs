/*
 * Holds four label captions, two text entries and one switch flag. The constructor assigns every
 * property through its setter, so each starting value also goes through the base class's
 * SetProperty. Its defaults match the field initializers except for the four captions, which
 * become "Label1" to "Label4".
 */
namespace CalvoVia.ViewModels
{
  public class Dyn_LabelsRightEditSwitchEditVM : BaseViewModel
  {
    public Dyn_LabelsRightEditSwitchEditVM()
        {
      Title        = "Dyn_LabelsRightEditSwitchEditVM";
      Label1Text   = "Label1";
      Label2Text   = "Label2";
      Label3Text   = "Label3";
      Label4Text   = "Label4";
      // Both entries start as empty strings rather than null, both in the field initializers and
      // here.
      Entry1Text   = "";
      Entry2Text   = "";
      // False matches the field initializer, so the switch starts off either way.
      SwitchToggled = false;
    }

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

    private string _entry1text = string.Empty;
    public string Entry1Text
    {
        get { return _entry1text; }
        set { SetProperty(ref _entry1text, value);  }

    }

    private string _label3text = string.Empty;
    public string Label3Text
    {
        get { return _label3text; }
        set { SetProperty(ref _label3text, value);  }

    }

    /// <summary>
    /// The backing field is spelled differently from the property, so code that touches the field
    /// directly must use this spelling.
    /// </summary>
    private bool _switchtoggeld = false;
    public bool SwitchToggled
    {
        get { return _switchtoggeld; }
        set { SetProperty(ref _switchtoggeld, value);  }

    }

    private string _label4text = string.Empty;
    public string Label4Text
    {
        get { return _label4text; }
        set { SetProperty(ref _label4text, value);  }

    }

    private string _entry2text = string.Empty;
    public string Entry2Text
    {
        get { return _entry2text; }
        set { SetProperty(ref _entry2text, value);  }

    }
  }
}
