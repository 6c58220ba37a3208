namespace Parallax.Models
{
    /// <summary>
    /// The kinds of SKU specific message a template item can carry. ParseTemplate matches the third
    /// dot-separated part of an item name against these names with Enum.TryParse, so the names
    /// are spelled as they appear in the template.
    /// </summary>
    public enum TemplateMessageTypes
    {
        info,
        tile,
        tile_yes_no,
        update,
        update_yes_no
    }
}
