/*
 * Immutable record that places one named field as a rectangle on a page, with the page index
 * defaulting to 0.
 */
namespace AiAccounting.Core.Domain
{
    public record BoundingBoxRect(
        string FieldName,
        double X,
        double Y,
        double Width,
        double Height,
        int PageIndex = 0);
}
