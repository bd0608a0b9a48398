/*
 * Three axis kinds: row, column and page.
 */
namespace InsightConfig
{
    public enum AxisType
    {
        Row,
        Column,
        Page
    }
}
