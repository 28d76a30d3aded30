namespace MivoVio;

/// <summary>
/// Workshop identity for printed reports. Optional - an empty instance means
/// the report is produced without a workshop header.
/// </summary>
public sealed record WorkshopInfo(string Name, string Address, string Phone, string Email, string Technician)
{
    /// <summary>
    /// Technician is not counted, so an instance holding only a technician prints no workshop
    /// header.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Name + Address + Phone + Email);

    /// <summary>Address, phone and e-mail as separate printable lines.</summary>
    public IEnumerable<string> Lines()
    {
        // The address may span several lines. Trim also strips the \r of CRLF endings, and blank
        // lines are skipped.
        foreach (string a in Address.Split('\n').Select(a => a.Trim()).Where(a => a.Length > 0))
            yield return a;
        if (!string.IsNullOrWhiteSpace(Phone)) yield return "Tel. " + Phone.Trim();
        if (!string.IsNullOrWhiteSpace(Email)) yield return Email.Trim();
    }
}
