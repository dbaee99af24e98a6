namespace FenreNia.UserControls
{
    /// <summary>
    /// Mutable holder; when unset, operationString is null and addOperation is false.
    /// </summary>
    public class UpdateDetails
    {
        public string operationString { get; set; }
        public bool addOperation { get; set; }
    }
}
