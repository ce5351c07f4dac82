using System;

namespace PrinoVan.Attributes
{
    /// <summary>
    /// Name shown for an enum value instead of its split-up identifier (read by <see cref="Utils.MiscUtils.GetFriendlyString{TEnum}"/>).
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class EnumFriendlyNameAttribute : Attribute
    {
        public string FriendlyName { get; }

        public EnumFriendlyNameAttribute(string friendlyName)
        {
            FriendlyName = friendlyName;
        }
    }
}
