/*
 * Keeps a shared, process-wide registry of server entries and resolves a URL to its entry. Each
 * entry pairs a display name and an optional country code with a URL. GetServerByUrl first
 * rewrites one URL family to another listed address, then searches the static list by URL
 * equality. When nothing matches, it appends a "(Custom)" entry, so later lookups of the same URL
 * return that same object. ToString gives the text used to show an entry, with the country code
 * only when one is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrinoVan.Model
{
    /// <summary>
    /// Known server instance, identified by its display name, country code and URL.
    /// </summary>
    public class ServerInfo
    {
        /// <summary>
        /// Display names are not unique across the list (for example two "Contoso Sweden" entries
        /// differ only in URL), so the URL, not this name, identifies an entry.
        /// </summary>
        public string ServerName { get; }
        /// <summary>
        /// Holds a two-letter code or is empty. It is never null for any entry built here, since
        /// the list passes literals and custom entries pass string.Empty, and ToString relies on
        /// this.
        /// </summary>
        public string CountryCode { get; }
        public Uri ServerUrl { get; }

        /// <summary>
        /// Used for custom entries, so the caller's Uri object is stored as given.
        /// </summary>
        private ServerInfo( string serverName, string countryCode, Uri serverUri)
        {
            ServerName = serverName;
            CountryCode = countryCode;
            ServerUrl = serverUri;
        }

        /// <summary>
        /// Used by the static list. The string is parsed here, so a malformed literal would make
        /// the type's static initialization throw.
        /// </summary>
        private ServerInfo( string serverName, string countryCode, string serverUrl)
        {
            ServerName = serverName;
            CountryCode = countryCode;
            ServerUrl = new Uri( serverUrl);
        }

        /// <summary>
        /// Find the known server for the given URL; unknown URLs are added as custom servers.
        /// </summary>
        public static ServerInfo GetServerByUrl( Uri url)
        {
            // Null input yields null rather than a custom entry.
            if( url == null)
                return null;

            if( url.ToString().Contains( "att-ir.vendor.example"))
                url = new Uri( "https://att-ie.vendor.example");

            // Uri's == compares values, not references, so a freshly parsed Uri can match a listed
            // one. If several entries shared a URL, the earliest one would win.
            var server = ServerInfos.FirstOrDefault( x => x.ServerUrl == url);
            if( server == null)
            {
                // Unknown URLs get an empty country code, so ToString prints only "(Custom)" and
                // the URL.
                server = new ServerInfo( "(Custom)", string.Empty, url);
                // Adding to the shared list makes the custom entry findable by later calls and
                // visible to anything that enumerates ServerInfos.
                ServerInfos.Add( server);
            }
            return server;
        }

        public override string ToString()
        {
            // Example: the Austria entry renders as "Contoso Austria (at) " followed by its URL,
            // while a custom entry renders as "(Custom) " and the URL.
            if( CountryCode.Length > 0)
                return $"{ServerName} ({CountryCode}) {ServerUrl}";
            return $"{ServerName} {ServerUrl}";
        }

        /// <summary>
        /// Public mutable field, initialized once per process. The order here is the order
        /// FirstOrDefault searches, and custom entries are appended after it.
        /// </summary>
        public static List<ServerInfo> ServerInfos = new List<ServerInfo>
        {
            new ServerInfo( "ATT-TEST", "", "https://att-staging.c03.vendor-it.example"),
            new ServerInfo( "Middleware-API (Test)", "", "https://vtab-api-staging.vendor.example"),
            new ServerInfo( "Contoso Austria", "at", "https://att-at.vendor.example"),
            new ServerInfo( "Contoso Azerbaijan", "az", "https://vtab-az.vendor.example"),
            new ServerInfo( "Contoso Belgium", "be", "https://att-be.vendor.example"),
            new ServerInfo( "Contoso Czech Republic", "cz", "https://att-cz.vendor-de.example"),
            new ServerInfo( "Fabrikam Germany", "de", "https://cat-fabrikam-de.vendor.example"),
            new ServerInfo( "Tailspin Germany", "de", "https://att-tailspin-de.vendor.example"),
            new ServerInfo( "Contoso/Adatum/Wingtip Germany", "de", "https://att.vendor-de.example"),
            new ServerInfo( "Litware Germany", "de", "https://cat-litware.vendor-de.example"),
            new ServerInfo( "Contoso Ireland", "ie", "https://att-ie.vendor.example"),
            new ServerInfo( "Contoso Italy", "it", "https://vtab-it.vendor.example"),
            new ServerInfo( "Contoso Kazakhstan", "kz", "https://vtab-kz.vendor.example"),
            new ServerInfo( "Contoso Lebanon", "lb", "https://vtab-lb.vendor.example"),
            new ServerInfo( "Contoso Luxembourg", "lu", "https://vtab-lu.vendor.example"),
            new ServerInfo( "Contoso Netherlands", "nl", "https://vtab-nl.vendor.example"),
            new ServerInfo( "Contoso Norway", "no", "https://att-no.vendor.example"),
            new ServerInfo( "Contoso Palestine", "ps", "https://vtab-ps.vendor.example"),
            new ServerInfo( "Contoso Slovakia", "sk", "https://att-sk.vendor.example"),
            new ServerInfo( "Contoso Sweden", "se", "https://att-se.vendor.example"),
            new ServerInfo( "Contoso Tunisia", "tn", "https://vtab-tn.vendor.example"),
            new ServerInfo( "Contoso France", "fr", "https://att-fr.vendor.example"),
            new ServerInfo( "Contoso Albania", "al", "https://vtab-al.vendor.example"),
            new ServerInfo( "Contoso Bosnia And Herzegovina", "ba", "https://vtab-ba.vendor.example"),
            new ServerInfo( "Contoso Bulgaria", "bg", "https://vtab-bg.vendor.example"),
            new ServerInfo( "Contoso Croatia", "hr", "https://vtab-hr.vendor.example"),
            new ServerInfo( "Contoso Cyprus", "cy", "https://vtab-cy.vendor.example"),
            new ServerInfo( "Contoso Denmark", "dk", "https://vtab-dk.vendor.example"),
            new ServerInfo( "Contoso Estonia", "ee", "https://vtab-ee.vendor.example"),
            new ServerInfo( "Contoso Finland", "fi", "https://vtab-fi.vendor.example"),
            new ServerInfo( "Contoso Gibraltar", "gi", "https://vtab-gi.vendor.example"),
            new ServerInfo( "Contoso Greece", "gr", "https://vtab-gr.vendor.example"),
            new ServerInfo( "Contoso Hungary", "hu", "https://vtab-hu.vendor.example"),
            new ServerInfo( "Contoso Iceland", "is", "https://vtab-is.vendor.example"),
            new ServerInfo( "Contoso Israel", "il", "https://vtab-il.vendor.example"),
            new ServerInfo( "Contoso Latvia", "lv", "https://vtab-lv.vendor.example"),
            new ServerInfo( "Contoso Lithuania", "lt", "https://vtab-lt.vendor.example"),
            new ServerInfo( "Contoso North Macedonia", "mk", "https://vtab-mk.vendor.example"),
            new ServerInfo( "Contoso Malta", "mt", "https://vtab-mt.vendor.example"),
            new ServerInfo( "Contoso Moldova", "md", "https://vtab-md.vendor.example"),
            new ServerInfo( "Contoso Montenegro", "me", "https://vtab-me.vendor.example"),
            new ServerInfo( "Contoso Romania", "ro", "https://vtab-ro.vendor.example"),
            new ServerInfo( "Contoso Serbia", "rs", "https://vtab-rs.vendor.example"),
            new ServerInfo( "Contoso Slovenia", "si", "https://vtab-si.vendor.example"),
            new ServerInfo( "Contoso Switzerland", "ch", "https://vtab-ch.vendor.example"),
            new ServerInfo( "Contoso Turkey", "tr", "https://vtab-tr.vendor.example"),
            new ServerInfo( "Contoso Ukraine", "ua", "https://vtab-ua.vendor.example"),
            new ServerInfo( "Contoso United Kingdom", "uk", "https://vtab-uk.vendor.example"),
            new ServerInfo( "Contoso Armenia", "am", "https://vtab-am.vendor.example"),
            new ServerInfo( "Contoso Sweden", "se", "https://vtab-se.vendor.example"),
            new ServerInfo( "Contoso Norway", "no", "https://vtab-no.vendor.example"),
            new ServerInfo( "Contoso Poland", "pl", "https://vtab-pl.vendor.example"),
            new ServerInfo( "Contoso Spain", "es", "https://vtab-es.vendor.example"),
            new ServerInfo( "Contoso Austria", "at", "https://vtab-at.vendor.example"),
            new ServerInfo( "Contoso Germany", "de", "https://contoso-vtab.example"),
            new ServerInfo( "Contoso Czech Republic", "cz", "https://vtab-cz.vendor.example"),
            new ServerInfo( "Contoso Ireland", "ie", "https://vtab-ie.vendor.example"),
            new ServerInfo( "Contoso Belgium", "be", "https://vtab-be.vendor.example"),
            new ServerInfo( "Contoso Portugal", "pt", "https://vtab-pt.vendor.example"),
            new ServerInfo( "Harbor Docks", "de", "https://www.harbor-docks.example")
        };
    }
}
