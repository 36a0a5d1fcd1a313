/*
 * Backs a view with two labels and a text editor that suggests entries from AllItems. Each change
 * to EditorText refills FilteredItems with at most six case-insensitive prefix matches once more
 * than two characters are typed, and ShowAutocomplete reports whether any exist. Selecting an item
 * copies it into the editor and clears the suggestions.
 */
using CalvoVia.Helpers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CalvoVia.ViewModels
{
  public class Dyn_LabelsAndAutoCompleteVM : BaseViewModel
  {
    public Dyn_LabelsAndAutoCompleteVM()
        {
      Title         = "Dyn_LabelsAndAutoComplete";
      Label1Text    = "Label1";
      Label2Text    = "Label2";
      AllItems      = new List<string>();
      FilteredItems = new ObservableRangeCollection<string>();
      EditorText    = "";
      SelectedItem  = "";
    }

    private string _label1Text = string.Empty;
    public string Label1Text
    {
        get { return _label1Text; }
        set { SetProperty(ref _label1Text, value);  }

    }

    private string _label2Text = string.Empty;
    public string Label2Text
    {
        get { return _label2Text; }
        set { SetProperty(ref _label2Text, value);  }

    }

    private string _editorText = string.Empty;
    public string EditorText
    {
      get { return _editorText; }
      set
      {
        // The old value is captured first because SetProperty overwrites the field, and
        // refiltering runs only on a real change.
        var olValue = _editorText;
        SetProperty(ref _editorText, value);
        if (value != olValue)
              PopulateFilteredItems();
      }
    }

    private void PopulateFilteredItems()
    {
      FilteredItems.Clear();
      // A null or up to two-character text leaves the list empty; for example "ab" shows nothing,
      // while "abc" filters.
      if (EditorText?.Length > 2)
      {
        var taking = AllItems.Where(i => i.StartsWith(EditorText,
                                true, CultureInfo.InvariantCulture)).Take(6).ToList();
        FilteredItems.AddRange(taking);
      }
      OnPropertyChanged("ShowAutocomplete");
    }

    public List<string> AllItems { get; set; }
    public ObservableRangeCollection<string> FilteredItems { get; set; }

    private string _selectedItem = string.Empty;
    public string SelectedItem
    {
      get { return _selectedItem; }
      set
      {
            EditorText = value;
        // Clearing after EditorText is set removes the suggestions that its refill just produced
        // for the chosen text.
        FilteredItems.Clear();
        OnPropertyChanged("ShowAutocomplete");
        SetProperty(ref _selectedItem, null);
      }
    }

    private int _selectedIndex = -1;
    public int SelectedIndex
    {
      get { return _selectedIndex; }
      set { SetProperty(ref _selectedIndex, value); }
    }


    /// <summary>
    /// The nullable count comparison makes a null FilteredItems give false.
    /// </summary>
    public bool ShowAutocomplete => FilteredItems?.Count > 0;
  }
}
