/// <summary>
/// Holds constant strings for the product name, publisher and display label.
/// </summary>
internal static class ProductBrand {
    public const string Name = "GCmesh";
    public const string Publisher = "TelroZo";
    public const string Label = "GCmesh by TelroZo";
}
