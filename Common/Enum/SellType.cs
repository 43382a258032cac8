/*
 * Sale kinds an imported item row can carry; Discrete is the only one.
 */
namespace StandardHelper.Enum
{
    public enum SellType
    {
        Discrete
    }
}
