namespace Parallax.Models
{
    /// <summary>
    /// Unit names a PID's Unit text can be parsed as; no unit text is parsed anywhere yet.
    /// </summary>
    public enum UnitTypes
    {
    }
}
