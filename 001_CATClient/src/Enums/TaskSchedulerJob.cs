using PrinoVan.Attributes;

namespace PrinoVan.Enums
{
    /// <summary>
    /// A job for the next scheduled run, stored as a file by <see cref="Utils.TaskSchedulerJobManager"/>.
    /// </summary>
    public enum TaskSchedulerJob
    {
        CheckClientConfigurations,
        Update,
        /// <summary>
        /// Only this member carries a display name through the attribute.
        /// </summary>
        [EnumFriendlyName("Delete AnyDesk")]
        DeleteAnyDesk
    }
}
