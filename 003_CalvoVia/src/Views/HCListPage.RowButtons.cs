using System;
using SYREVIA.ScriptLibrary.Models;
using Xamarin.Forms;

namespace CalvoVia.Views
{
    // HCListPage: the handlers of the row template in HCListPage.xaml; each row's views have its DMScannableItem as BindingContext
    public partial class HCListPage : JMBasePage
    {
        private string logTag = "SYREVIA";

        // the item's image: checks the item off (all that is expected is there), or clears a checked item
        protected void OnImageButtonPressed(object sender, EventArgs e)
        {
            DMScannableItem item = ItemOfRow(sender);
            if (item == null)
            {
                return;
            }

            // This toggles the row: any actual quantity other than the expected one, higher or
            // lower, becomes the expected values, and an exact match is cleared.
            if (item.actual.qty != item.expected.qty)
            {
                item.actual.FromOther(item.expected);
            }
            else
            {
                item.actual.ClearQtyWeight();
            }
        }

        // "+": one more of the item
        protected void OnAddItemButtonPressed(object sender, EventArgs e)
        {
            DMScannableItem item = ItemOfRow(sender);
            if (item == null)
            {
                return;
            }

            item.actual.qty += 1;
        }

        // "-": one less of the item; an item that was not expected (scanned or added here) leaves the list at none
        protected void OnRemoveItemButtonPressed(object sender, EventArgs e)
        {
            DMScannableItem item = ItemOfRow(sender);
            // A quantity of 0 or less is left alone, so this button never makes a quantity
            // negative, which ValidateAndSaveControls would reject.
            if (item == null || item.actual.qty <= 0)
            {
                return;
            }

            item.actual.qty -= 1;
            if (item.actual.qty == 0 && item.expected.qty == 0)
            {
                dmScannableItemsCollection.Remove(item);
            }
        }

        /// <summary>
        /// Returns null while the screen is closing, so row taps are ignored then. Also returns
        /// null when the sender has no DMScannableItem as its context.
        /// </summary>
        private DMScannableItem ItemOfRow(object sender)
        {
            if (__screenClosing)
            {
                return null;
            }

            return (sender as BindableObject)?.BindingContext as DMScannableItem;
        }
    }
}
