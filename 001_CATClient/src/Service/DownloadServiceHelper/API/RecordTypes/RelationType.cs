/*
 * Relation kinds a Field can have; any ttype other than the three relational ones maps to Other.
 */
namespace PrinoVan.Service.DownloadServiceHelper.API.RecordTypes
{
    public enum RelationType
    {
        One2Many,
        Many2One,
        Many2Many,
        Other
    }
}
