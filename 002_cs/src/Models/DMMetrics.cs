/*
 * Holds a quantity and a weight, and raises PropertyChanged with the property's name on every set,
 * even when the value is unchanged, so a listener such as DMScannableItem can refresh what it
 * derives from them.
 */
namespace SYREVIA.ScriptLibrary.Models
{
    /// <summary>
    /// Quantity and weight of a scannable item, as expected or as actually handled.
    /// </summary>
    public class DMMetrics : System.ComponentModel.INotifyPropertyChanged
    {
        private int _qty;
        private decimal _weight;

        public int qty { get { return _qty; } set { _qty = value; Changed(nameof(qty)); } }

        public decimal weight { get { return _weight; } set { _weight = value; Changed(nameof(weight)); } }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void Changed(string name_)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name_));
        }

        /// <summary>
        /// Copies both values from other_, raising one change per property; a null source resets
        /// both to zero instead.
        /// </summary>
        public void FromOther(DMMetrics other_)
        {
            if (other_ == null)
            {
                ClearQtyWeight();
                return;
            }
            qty = other_.qty;
            weight = other_.weight;
        }

        public void ClearQtyWeight()
        {
            qty = 0;
            weight = 0.0M;
        }

        /// <summary>
        /// Adds other_'s quantity and weight to these, e.g. qty 2 plus 3 gives 5; a null other_
        /// leaves both untouched.
        /// </summary>
        public void AddQtyWeight(DMMetrics other_)
        {
            if (other_ == null)
            {
                return;
            }
            qty += other_.qty;
            weight += other_.weight;
        }
    }
}
