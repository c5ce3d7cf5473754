/*
 * Tenant record whose ToString shows the name and then the code in brackets, e.g. "Nom (CODE)".
 */
namespace KayakAudioguide.Models;

public class TenantModel
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Nom { get; set; } = "";
    public bool Actif { get; set; }

    public override string ToString()
    {
        return $"{Nom} ({Code})";
    }
}
