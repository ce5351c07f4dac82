namespace PrinoVan.Properties {
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        public static Settings Default {
            get => defaultInstance;
        }
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.ConnectionString)]
        [global::System.Configuration.DefaultSettingValueAttribute("Data Source=server1.example;Initial Catalog=doonix_beta_20140220;Persist " +
            "Security Info=True;User ID=<db-user>;Password=<db-password>")]
        public string DefaultDoonixConnectionString {
            get => ((string)(this["DefaultDoonixConnectionString"]));
        }
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.ConnectionString)]
        [global::System.Configuration.DefaultSettingValueAttribute("Data Source=server1.example;Initial Catalog=doonix2beta;Persist Security I" +
            "nfo=True;User ID=<db-user>;Password=<db-password>")]
        public string DoonixConnectionString {
            get => ((string)(this["DoonixConnectionString"]));
        }
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.ConnectionString)]
        [global::System.Configuration.DefaultSettingValueAttribute("Data Source=server1.example;Initial Catalog=doonix_beta_20140220;Persist " +
            "Security Info=True;User ID=<db-user>;Password=<db-password>")]
        public string DoonixBetaConnectionString {
            get => ((string)(this["DoonixBetaConnectionString"]));
        }
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.ConnectionString)]
        [global::System.Configuration.DefaultSettingValueAttribute("Data Source=server1.example;Initial Catalog=doonix_dev;Persist Security " +
            "Info=True;User ID=<db-user>;Password=<db-password>")]
        public string DoonixDevConnectionString {
            get => ((string)(this["DoonixDevConnectionString"]));
        }
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://203.0.113.10:8181")]
        public string PrinoVan_com_galrovik_galrovik_integration_device_Api2 {
            get => ((string)(this["PrinoVan_com_galrovik_galrovik_integration_device_Api2"]));
        }
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://203.0.113.10:8080")]
        public string PrinoVan_com_galrovik_galrovik_integration_device_Api21 {
            get => ((string)(this["PrinoVan_com_galrovik_galrovik_integration_device_Api21"]));
        }
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://203.0.113.10/api/client.php")]
        public string PrinoVan_com_galrovik_galrovik_carAppointment_BookingQuery {
            get => ((string)(this["PrinoVan_com_galrovik_galrovik_carAppointment_BookingQuery"]));
        }
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://203.0.113.10/xmlserver/XMLServer.dll")]
        public string PrinoVan_com_galrovik_galrovik_carAppointment_XMLServer {
            get => ((string)(this["PrinoVan_com_galrovik_galrovik_carAppointment_XMLServer"]));
        }
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://server1.example/zeiterfassung")]
        public string PrinoVan_com_galrovik_galrovik_tud_beleg_service_Service {
            get => ((string)(this["PrinoVan_com_galrovik_galrovik_tud_beleg_service_Service"]));
        }
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://server2.example/ilxdoonix/ShiftWebService.wsdl")]
        public string PrinoVan_de_tud_talis_shiftservice_ShiftWebSe {
            get => ((string)(this["PrinoVan_de_tud_talis_shiftservice_ShiftWebSe"]));
        }
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("https://server2.example/talis/service_mrbs.php")]
        public string PrinoVan_de_tud_announcementlist_appservice_App {
            get => ((string)(this["PrinoVan_de_tud_announcementlist_appservice_App"]));
        }
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://203.0.113.10/api/client.php")]
        public string PrinoVan_Api2_BookingQuery {
            get => ((string)(this["PrinoVan_Api2_BookingQuery"]));
        }
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://203.0.113.10:8181/api")]
        public string PrinoVan_WebReference_Api2 {
            get => ((string)(this["PrinoVan_WebReference_Api2"]));
        }
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://server1.example/zeiterfassung/soap/v2/service.php")]
        public string PrinoVan_WebReference_Service {
            get => ((string)(this["PrinoVan_WebReference_Service"]));
        }
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://server1.example/zeiterfassung/soap/gast/index.php")]
        public string PrinoVan_WebReference_GuestService {
            get => ((string)(this["PrinoVan_WebReference_GuestService"]));
        }
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://server2.example/talis/service.php")]
        public string PrinoVan_WebReference_ShiftWebService {
            get => ((string)(this["PrinoVan_WebReference_ShiftWebService"]));
        }
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://server2.example/talis/service_mrbs.php")]
        public string PrinoVan_WebReference_App {
            get => ((string)(this["PrinoVan_WebReference_App"]));
        }
    }
}
