/*
 * Keeps an observable item list with a header count and offers lookup by position.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CalvoVia.Shared;

namespace CalvoVia.ViewModels
{
	public class SharedListViewModel : BaseViewModel
	{
		public ObservableCollection<ListItem_ThingType1> Items { get; set; }


    /// <summary>
    /// Copies Items into a new List on every call, so each lookup takes linear time. An index
    /// outside 0 to Count-1 throws.
    /// </summary>
    public ListItem_ThingType1 GetItemAt(int idx)
      => Items.ToList()[idx];

    public int HeadersCount { get; set; }

    public SharedListViewModel ()
		{
			Items       = new ObservableCollection<ListItem_ThingType1>();
		}
	}
}
