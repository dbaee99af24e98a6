namespace Ralbedor.DataAccess.Domain
{
    /// <summary>
    /// The chart_type codes of a chart block's content object, in steps of 10 like BLOCK_TYPES.
    /// </summary>
    public enum CHART_TYPES
    {
        PIE = 10,
        BAR = 20,
        LINE = 30,
        AREA = 40,
        POLE = 50,
        GAUGE = 60,
        TREE = 70,
        CARDS = 80
    }
}
