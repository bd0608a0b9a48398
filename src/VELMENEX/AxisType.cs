/*
 * Three axis kinds: row, column and page.
 */
namespace VELMENEX
{
    public enum AxisType
    {
        Row,
        Column,
        Page
    }
}
