namespace CalmeFen.Nfc
{
    /// <summary>
    /// One "value,label" entry of a field's discrete values.
    /// </summary>
    public record DropdownItem(uint Value, string Label);
}
