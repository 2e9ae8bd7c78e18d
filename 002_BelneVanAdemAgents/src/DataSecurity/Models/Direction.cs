/*
 * Two-valued direction for data security models; Upload is the default.
 */
namespace BelneVan.Adem.Agents.DataSecurity.Models;

public enum Direction
{
    Upload,
    Download
}
