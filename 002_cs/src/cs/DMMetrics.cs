namespace SYREVIA.ScriptLibrary.Models
{
    /// <summary>
    /// Quantity and weight of a scannable item, as expected or as actually handled.
    /// </summary>
    public class DMMetrics
    {
        public int qty { get; set; }

        public decimal weight { get; set; }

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
