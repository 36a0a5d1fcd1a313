/*
 * Holds an observable collection of barcode list items that starts empty, plus a helper that looks
 * up one item by its position.
 */
using System.Linq;
using System.Collections.ObjectModel;


namespace CalvoVia.ViewModels
{
    public class BarcodeListViewModel : BaseViewModel
    {

        public ObservableCollection<CalvoVia.Shared.ListItem_Barcode> Items { get; set; }

        /// <summary>
        /// Copies Items into a new list on every call and indexes that copy, so an idx outside 0 to
        /// Count-1 throws ArgumentOutOfRangeException.
        /// </summary>
        public CalvoVia.Shared.ListItem_Barcode GetItemAt( int idx ) => Items.ToList()[ idx ];

        public BarcodeListViewModel() => Items = new ObservableCollection<CalvoVia.Shared.ListItem_Barcode>();

    }

}
