/*
 * Maps between a stored TCP printer protocol string and three flags: disabled, LPR and raw. Null
 * or empty means disabled, "LPR" or "LPD" means LPR, and "RAW" means raw, all compared
 * case-insensitively; anything else is invalid. The parameterless overloads apply the same tests
 * to the configured TcpPrinterProtocol.
 */
using PrinoVan.IoCHelper;
using System;
using System.Diagnostics;

namespace PrinoVan.Utils
{
    public static class TcpPrinterProtocolUtils
    {
        public const string LPR_PROTOCOL = "LPR";
        private const string LPD_PROTOCOL = "LPD";
        public const string RAW_PROTOCOL = "RAW";

        public const int LPR_PORT = 515;
        public const int RAW_PORT = 9100;

        private static readonly StringComparison StringComparison = StringComparison.OrdinalIgnoreCase;

        /// <summary>
        /// Only ever sets one flag to true and never clears the others, so flags already true stay
        /// true. An invalid string changes none of them and is only logged.
        /// </summary>
        public static void SetSelectedProtocol(string protocol, ref bool disabled, ref bool lpr, ref bool raw)
        {
            if (IsDisabled(protocol))
            {
                disabled = true;
            }
            else if (IsLpr(protocol))
            {
                lpr = true;
            }
            else if (IsRaw(protocol))
            {
                raw = true;
            }
            else
            {
                Debug.WriteLine("Invalid protocol: " + protocol);
            }
        }

        /// <summary>
        /// Priority is disabled, then LPR, then raw; all false returns the same empty string as
        /// disabled. A stored "lpd" comes back as "LPR", so a round trip normalizes the name.
        /// </summary>
        public static string GetSelectedProtocol(bool disabled, bool lpr, bool raw)
        {
            if (disabled)
            {
                return string.Empty;
            }
            else if (lpr)
            {
                return LPR_PROTOCOL;
            }
            else if (raw)
            {
                return RAW_PROTOCOL;
            }

            return string.Empty;
        }

        /// <summary>
        /// "lpd" and "LPR" count as the same, but two equal invalid strings such as "IPP" and "IPP"
        /// do not, since none of the three tests match them.
        /// </summary>
        public static bool IsSameProtocol(string protocol1, string protocol2)
        {
            return (IsDisabled(protocol1) && IsDisabled(protocol2))
                || (IsLpr(protocol1) && IsLpr(protocol2))
                || (IsRaw(protocol1) && IsRaw(protocol2));
        }

        public static bool IsDisabled()
        {
            return IsDisabled(IoC.ConfigurationProvider.Instance.TcpPrinterProtocol);
        }

        public static bool IsDisabled(string protocol)
        {
            return string.IsNullOrEmpty(protocol);
        }

        public static bool IsLpr()
        {
            return IsLpr(IoC.ConfigurationProvider.Instance.TcpPrinterProtocol);
        }

        public static bool IsLpr(string protocol)
        {
            return string.Equals(protocol, LPR_PROTOCOL, StringComparison) || string.Equals(protocol, LPD_PROTOCOL, StringComparison);
        }

        public static bool IsRaw()
        {
            return IsRaw(IoC.ConfigurationProvider.Instance.TcpPrinterProtocol);
        }

        public static bool IsRaw(string protocol)
        {
            return string.Equals(protocol, RAW_PROTOCOL, StringComparison);
        }

        public static bool IsInvalid()
        {
            return IsInvalid(IoC.ConfigurationProvider.Instance.TcpPrinterProtocol);
        }

        /// <summary>
        /// Only null or empty counts as disabled, so a whitespace-only string like " " is invalid,
        /// as is "ipp".
        /// </summary>
        public static bool IsInvalid(string protocol)
        {
            return !IsDisabled(protocol) && !IsLpr(protocol) && !IsRaw(protocol);
        }
    }
}
