/*
 * The item that GetItem returns, carrying only its price table, and the filter that picks one item
 * by code and asks for prices.
 */
using System.Collections.Generic;

namespace Common.Model
{
    public class ItemModel
    {
        public List<ItemPriceModel> PriceTable { get; set; } = new List<ItemPriceModel>();
    }

    public class ItemPriceModel
    {
        public double Price { get; set; }
    }
}

namespace Common.Model.Filter
{
    public class ItemsFilter
    {
        public string ItemCode { get; set; }
        public bool WithPricingInfo { get; set; }
    }
}
