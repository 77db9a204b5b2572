using System;
using System.Globalization;

using BelveNex.Constructs.v11;
using BelveNex.Triggers.Email.Constructs;
using BelveNex.Triggers.Email.Enums;
using BelveNex.Triggers.Email.Utilities;
using BelveNex.Resources.Triggers.Email;
using GetEmailProtocol = BelveNex.Triggers.Email.Enums.GetEmailProtocol;
using HttpProtocol = BelveNex.Triggers.Email.Enums.HttpProtocol;

namespace BelveNex.Triggers.Email.Binders;

/// <summary>
/// Defines the common inputs for getting an e-mail over IMAP/POP3/WebDav/EWS.
/// </summary>
public class EmailServerBinder : GenericBinder
{
    #region Properties

    /// <summary>Specifies the connection type to establish connectivity</summary>
    public ConnectionType ConnectionType
    {
        get { return GetValue<ConnectionType>("ConnectionType"); }
        set { SetValue("ConnectionType", value); }
    }

    /// <summary>Gets and sets the email account name</summary>
    public string EmailAddress
    {
        get { return GetString("EmailAddress"); }
        set { SetValue("EmailAddress", value); }
    }

    /// <summary>Gets and sets the email server protocol type</summary>
    public GetEmailProtocol ProtocolType
    {
        get { return GetValue<GetEmailProtocol>("ProtocolType"); }
        set { SetValue("ProtocolType", value); }
    }

    /// <summary>Gets and sets the HTTP protocol - connect using HTTP or HTTPS</summary>
    public HttpProtocol HttpProtocol
    {
        get
        {
            return GetValue<HttpProtocol>("HttpProtocol");
        }
        set
        {
            SetValue("HttpProtocol", value);
        }
    }

    /// <summary>Determines whether to use an http connection</summary>
    public bool UseHTTP
    {
        get { return GetBoolean("UseHTTP"); }
        set { SetValue("UseHTTP", value); }
    }

    /// <summary>Gets and sets the server host</summary>
    public string Server
    {
        get { return GetString("Server"); }
        set { SetValue("Server", value); }
    }

    /// <summary>Gets and sets the server host port</summary>
    public string Port
    {
        get { return GetString("Port"); }
        set { SetValue("Port", value); }
    }

    /// <summary>Gets and sets the secure setting</summary>
    public Security Security
    {
        get
        {
            return GetValue<Security>("Security");
        }
        set
        {
            SetValue("Security", value);
        }
    }

    /// <summary>Gets and sets the X.509 certificate file path</summary>
    public string Certificate
    {
        get { return GetString("Certificate"); }
        set { SetValue("Certificate", value); }
    }

    /// <summary>Gets and sets the passphrase for the certificate</summary>
    public string Passphrase
    {
        get { return GetString("Passphrase"); }
        set { SetValue("Passphrase", value); }
    }

    /// <summary>Gets and sets the ignore certificate errors flag</summary>
    public bool IgnoreCertificate
    {
        get { return GetBoolean("IgnoreCertificate"); }
        set { SetValue("IgnoreCertificate", value); }
    }

    /// <summary>
    /// Gets and sets the WebDav authentication method.
    /// </summary>
    public WebDavAuthentication WebDavAuthentication
    {
        get { return GetValue<WebDavAuthentication>("WebDavAuthentication"); }
        set { SetValue("WebDavAuthentication", value); }
    }

    /// <summary>Gets and sets the mail box url</summary>
    public string MailBoxURL
    {
        get { return GetString("MailBoxURL"); }
        set { SetValue("MailBoxURL", value); }
    }

    /// <summary>Gets and sets whether a mailboxUrl has been used or set</summary>
    public bool HasMailBoxURL
    {
        get { return GetBoolean("HasMailBoxURL"); }
        set { SetValue("HasMailBoxURL", value); }
    }

    /// <summary>Gets and sets how to determine authentication to the server</summary>
    public string AuthType
    {
        get { return GetString("AuthType"); }
        set { SetValue("AuthType", value); }
    }

    /// <summary>Gets and sets the server login authentication name</summary>
    public string UserName
    {
        get { return GetString("UserName"); }
        set { SetValue("UserName", value); }
    }

    /// <summary>Gets and sets the server login authentication password</summary>
    public string Password
    {
        get { return GetString("Password"); }
        set { SetValue("Password", value); }
    }

    /// <summary>
    /// Gets and sets the user domain for server authentication
    /// </summary>
    public string DomainName
    {
        get { return GetString("DomainName"); }
        set { SetValue("DomainName", value); }
    }

    /// <summary>
    /// Gets and sets the value used to specify if ntlm is currently being used (WebDav specific)
    /// </summary>
    public bool UseNTLM
    {
        get { return GetBoolean("UseNTLM"); }
        set { SetValue("UseNTLM", value); }
    }

    /// <summary>
    /// Gets and sets the value used to specify if form is currently being used (WebDav specific)
    /// </summary>
    public bool UseForm
    {
        get { return GetBoolean("UseForm"); }
        set { SetValue("UseForm", value); }
    }

    /// <summary>
    /// Gets and sets the value used to specify if autodiscovery is being used (EWS specific)
    /// </summary>
    public bool AutoDiscover
    {
        get { return GetBoolean("AutoDiscover"); }
        set { SetValue("AutoDiscover", value); }
    }

    /// <summary>
    /// Gets and sets the value used to specify if default credentials are used (EWS specific)
    /// </summary>
    public bool EWSUseDefault
    {
        get { return GetBoolean("EWSUseDefault"); }
        set { SetValue("EWSUseDefault", value); }
    }

    /// <summary>
    /// Gets and sets the time until connect and get operations fail (in seconds)
    /// </summary>
    public string Timeout
    {
        get { return GetString("Timeout"); }
        set { SetValue("Timeout", value); }
    }

    /// <summary>
    /// Gets and sets the value used to specify which mailbox folder to get the email from
    /// </summary>
    public string CurrentFolder
    {
        get { return GetString("CurrentFolder"); }
        set { SetValue("CurrentFolder", value); }
    }

    /// <summary>
    /// Gets and sets the value used to specify if impersonation should be used (EWS specific)
    /// </summary>
    public bool Impersonate
    {
        get { return GetBoolean("Impersonate"); }
        set { SetValue("Impersonate", value); }
    }

    /// <summary>Gets and sets the connection proxy type.</summary>
    public ProxyType ProxyType
    {
        get { return GetValue<ProxyType>("ProxyType"); }
        set { SetValue("ProxyType", value); }
    }

    /// <summary>Gets and sets the connection proxy server.</summary>
    public string ProxyServer
    {
        get { return GetString("ProxyServer"); }
        set { SetValue("ProxyServer", value); }
    }

    /// <summary>
    /// Gets and sets the connection proxy port.  SOCKS Proxy ports only.
    /// </summary>
    public string ProxyPort
    {
        get { return GetString("ProxyPort"); }
        set { SetValue("ProxyPort", value); }
    }

    /// <summary>
    /// Gets and sets the connection proxy user name.  HTTP and SOCKS Proxies only.
    /// </summary>
    public string ProxyUserName
    {
        get { return GetString("ProxyUserName"); }
        set { SetValue("ProxyUserName", value); }
    }

    /// <summary>
    /// Gets and sets the connection proxy password.  HTTP and SOCKS Proxies only.
    /// </summary>
    public string ProxyPassword
    {
        get { return GetString("ProxyPassword"); }
        set { SetValue("ProxyPassword", value); }
    }

    /// <summary>Gets and sets the connection Azure Tenant ID.</summary>
    public string TenantId
    {
        get { return GetString("TenantId"); }
        set { SetValue("TenantId", value); }
    }

    /// <summary>Gets and sets the connection Azure Client ID. </summary>
    public string ClientId
    {
        get { return GetString("ClientId"); }
        set { SetValue("ClientId", value); }
    }

    /// <summary>Gets and sets the connection Azure Client Secret.</summary>
    public string ClientSecret
    {
        get { return GetString("ClientSecret"); }
        set { SetValue("ClientSecret", value); }
    }
    #endregion

    #region Attribute Names

    /// <summary>Attribute current folder name</summary>
    public const string PCurrentFolder = "CURRENTFOLDER";
    /// <summary>Attribute timeout name</summary>
    public const string PTimeout = "TIMEOUT";
    /// <summary>Attribute email account name</summary>
    public const string PEmailAddress = "EMAILADDRESS";
    /// <summary>Attribute email server protocol name</summary>
    public const string PServerType = "SERVERTYPE";
    /// <summary>Attribute email server protocol type name</summary>
    public const string PProtocolType = "PROTOCOLTYPE";
    /// <summary> Attribute connection type </summary>
    public const string PConnectionType = "CONNECTIONTYPE";
    /// <summary>Attribute use http flag name</summary>
    public const string PUseHttp = "USEHTTP";
    /// <summary>Attribute server name</summary>
    public const string PServer = "SERVER";
    /// <summary>Attribute port name</summary>
    public const string PPort = "PORT";
    /// <summary>Attribute secure flag name</summary>
    public const string PSecurity = "SECURITY";
    /// <summary>Attribute certificate name</summary>
    public const string PCertificate = "CERTIFICATE";
    /// <summary>Attribute passphrase name</summary>
    public const string PPassphrase = "CERTIFICATEPASSPHRASE";
    /// <summary>Attribute ignore server certificate errors flag name</summary>
    public const string PIgnoreServerCert = "IGNOREINVALIDCERTIFICATE";
    /// <summary>Attribute disable chunking flag name</summary>
    public const string PDisableChunking = "DISABLECHUNKING";
    /// <summary>Attribute mail box url name</summary>
    public const string PMailBoxURL = "MAILBOXURL";
    /// <summary>Attribute autodiscover url name</summary>
    public const string PAutoDiscover = "AUTODISCOVERURL";
    /// <summary>Attribute tenant ID name</summary>
    public const string PTenantId = "TENANTID";
    /// <summary>Attribute client ID name</summary>
    public const string PClientID = "CLIENTID";
    /// <summary>Attribute client secret name</summary>
    public const string PClientSecret = "CLIENTSECRET";
    /// <summary>Attribute EWS version name</summary>
    public const string PVersion = "VERSION";
    /// <summary>Attribute impersonation flag name</summary>
    public const string PImpersonate = "IMPERSONATE";
    /// <summary>Attribute authentication type name</summary>
    public const string PAuthType = "AUTHTYPE";
    /// <summary>Attribute authentication username name</summary>
    public const string PUserName = "USERNAME";
    /// <summary>Attribute authentication password name</summary>
    public const string PPassword = "PASSWORD";
    /// <summary>Attribute authentication domain name</summary>
    public const string PDomainName = "DOMAINNAME";
    /// <summary>Attribute ntlm flag name</summary>
    public const string PUseNtlm = "USENTLM";
    /// <summary>Attribute form flag name</summary>
    public const string PUseForm = "USEFORM";
    /// <summary>Attribute proxy type name</summary>
    public const string PProxyType = "PROXYTYPE";
    /// <summary>Attribute proxy server port name</summary>
    public const string PProxyPort = "PROXYPORT";
    /// <summary>Attribute proxy server name</summary>
    public const string PProxyServer = "PROXYSERVER";
    /// <summary>Attribute proxy server authentication username name</summary>
    public const string PProxyUserName = "PROXYUSERNAME";
    /// <summary>Attribute proxy server authentication password name</summary>
    public const string PProxyPassword = "PROXYPASSWORD";
    #endregion

    #region Attribute Defaults
    /// <summary>Default port for proxies</summary>
    public const string DProxyPort = "1028";
    /// <summary>Default timeout for exchange servers</summary>
    public const string DExchangeTimeout = "100";
    /// <summary>Default timeout value</summary>
    public const string DTimeout = "60";
    /// <summary>Default current folder value</summary>
    public const string DCurrentFolder = "Inbox";
    /// <summary>Default protocol setting for IMAP</summary>
    public const string DImapPort = "143";
    /// <summary>Default protocol setting for IMAP implicit</summary>
    public const string DImapImplicitPort = "993";
    /// <summary>Default protocol setting for POP3</summary>
    public const string DPop3Port = "110";
    /// <summary>Default protocol setting for POP3 implicit</summary>
    public const string DPop3ImplicitPort = "995";
    /// <summary>Default mail exchange version setting</summary>
    public const string DExchangeVersion = "Exchange2013";
    /// <summary>Default authentication type.</summary>
    public const string DAuthType = "Auto";
    #endregion

    #region Construction
    /// <summary>
    /// Constructor for Binder
    /// </summary>
    public EmailServerBinder()
    {
    }
    #endregion

    #region Overrides
    /// <summary>
    /// Reads the specified data into this binding
    /// </summary>
    /// <param name="construct">The data to bind from</param>
    public override void Load(TriggerConstruct construct)
    {
        // The base binder loads its shared fields first. The email fields are only read once the
        // type check below has passed.
        base.Load(construct);

        // The as-cast yields null for any construct that is not an EmailConstruct, and the binding
        // is then refused.
        EmailConstruct email = construct as EmailConstruct;
        if (email == null)
            throw new InvalidCastException(R.ErrorIncompatibleTriggerConstruct);

        ConnectionType = email.ConnectionType;
        EmailAddress = email.EmailAddress;
        ProtocolType = email.ProtocolType;
        HttpProtocol = email.HttpProtocol;
        UseHTTP = email.UseHTTP;
        Server = email.Server;
        Port = email.Port;
        Security = email.Security;
        Certificate = email.Certificate;
        Passphrase = email.Passphrase;
        IgnoreCertificate = email.IgnoreCertificate;
        WebDavAuthentication = email.WebDavAuthentication;
        MailBoxURL = email.MailBoxURL;
        HasMailBoxURL = email.HasMailBoxURL;
        AuthType = email.AuthType;
        UserName = email.UserName;
        Password = email.Password;
        DomainName = email.DomainName;
        UseNTLM = email.UseNTLM;
        UseForm = email.UseForm;
        AutoDiscover = email.AutoDiscover;
        EWSUseDefault = email.EWSUseDefault;
        // This is the reverse of the parse in Save. Formatting with the invariant culture gives
        // plain digits, so the text parses back with the same culture.
        Timeout = email.Timeout.ToString(CultureInfo.InvariantCulture);
        CurrentFolder = email.CurrentFolder;
        Impersonate = email.Impersonate;
        ProxyType = email.ProxyType;
        ProxyServer = email.ProxyServer;
        ProxyPort = email.ProxyPort;
        ProxyUserName = email.ProxyUserName;
        ProxyPassword = email.ProxyPassword;
        TenantId = email.TenantId;
        ClientId = email.ClientId;
        ClientSecret = email.ClientSecret;
    }

    /// <summary>
    /// Writes this binding to the specified construct
    /// </summary>
    /// <param name="construct">The construct to bind to</param>
    public override void Save(TriggerConstruct construct)
    {
        // The base fields are written first, before the construct type is checked.
        base.Save(construct);

        EmailConstruct email = construct as EmailConstruct;
        if (email == null)
            throw new InvalidCastException(R.ErrorIncompatibleTriggerConstruct);

        email.ConnectionType = ConnectionType;
        email.EmailAddress = EmailAddress;
        email.ProtocolType = ProtocolType;
        email.HttpProtocol = HttpProtocol;
        email.UseHTTP = UseHTTP;
        email.Server = Server;
        email.Port = Port;
        email.Security = Security;
        email.Certificate = Certificate;
        email.Passphrase = Passphrase;
        email.IgnoreCertificate = IgnoreCertificate;
        email.WebDavAuthentication = WebDavAuthentication;
        email.MailBoxURL = MailBoxURL;
        email.HasMailBoxURL = HasMailBoxURL;
        email.AuthType = AuthType;
        email.UserName = UserName;
        email.Password = Password;
        email.DomainName = DomainName;
        email.UseNTLM = UseNTLM;
        email.UseForm = UseForm;
        email.AutoDiscover = AutoDiscover;
        email.EWSUseDefault = EWSUseDefault;
        // The binder keeps Timeout as text, but the construct holds a uint. uint.Parse with the
        // invariant culture throws on empty, non-numeric, negative or too-large text, so Timeout
        // must already hold a whole number of seconds here. For example, "60" saves as 60.
        email.Timeout = uint.Parse(Timeout, CultureInfo.InvariantCulture);
        email.CurrentFolder = CurrentFolder;
        email.Impersonate = Impersonate;
        email.ProxyType = ProxyType;
        email.ProxyServer = ProxyServer;
        email.ProxyPort = ProxyPort;
        email.ProxyUserName = ProxyUserName;
        email.ProxyPassword = ProxyPassword;
        // This branch runs after the plain copy above. For Webdav it replaces the MailBoxURL
        // copied earlier with one built from the protocol, server and address.
        if (ProtocolType == GetEmailProtocol.Webdav)
        {
            email.MailBoxURL = string.Format("{0}://{1}/exchange/{2}", HttpProtocol.ToString().ToLower(), Server, EmailAddress);
            // Webdav passes its authentication choice as the lower-case enum name rather than the
            // AuthType string used by the other protocols.
            email.AuthenticationType = WebDavAuthentication.ToString().ToLower();
        }
        else if (ProtocolType == GetEmailProtocol.EWSOnline)
        {
            email.TenantId = TenantId;
            email.ClientId = ClientId;
            email.ClientSecret = ClientSecret;
        }
        else
        {
            // This assigns again the value already copied at the top.
            email.EmailAddress = EmailAddress;
            if (AutoDiscover)
            {
                // Redirection is allowed only together with autodiscovery. When AutoDiscover is
                // off, neither flag is touched, so any earlier value on the construct stays.
                email.UseAutoDiscovery = true;
                email.AllowRedirection = true;
            }
            email.AuthenticationType = AuthType;
            email.IgnoreServerCertificate = IgnoreCertificate;
        }
    }

    /// <summary>
    /// Reads the specified data into this binding from Belvenex Markup Language
    /// </summary>
    /// <param name="aml">The reader to bind from</param>
    public override void Load(IAmlReader aml)
    {
        base.Load(aml);

        // When the attribute is absent, the connection type is Host, not the System account.
        ConnectionType = aml.GetEnumDefault<ConnectionType>(PConnectionType, ConnectionType.Host);
        EmailAddress = aml.GetStringDefault(PEmailAddress, string.Empty);
        CurrentFolder = aml.GetStringDefault(PCurrentFolder, DCurrentFolder);
        // This is the general default of 60 seconds. The Webdav branch below reads the same
        // attribute again with the Exchange default of 100.
        Timeout = aml.GetStringDefault(PTimeout, DTimeout);
        //Server Type
        ProtocolType = aml.GetEnumDefault<GetEmailProtocol>(PProtocolType, GetEmailProtocol.EWS);
        Security = aml.GetEnumDefault<Security>(PSecurity, Security.None);
        // The same AUTHTYPE attribute is read twice: once as a Webdav enum here and once as free
        // text on the next line. The other protocols use the text form.
        WebDavAuthentication = aml.GetEnumDefault<WebDavAuthentication>(PAuthType, WebDavAuthentication.Basic);
        AuthType = aml.GetStringDefault(PAuthType, DAuthType);
        Server = aml.GetStringDefault(PServer, string.Empty);
        // POP3's port is the default whatever the protocol, because no branch below chooses a
        // different one.
        Port = aml.GetStringDefault(PPort, DPop3Port);
        UseHTTP = aml.GetBooleanDefault(PUseHttp, false);
        // The scheme is derived only from the USEHTTP flag. When the flag is absent or false,
        // HTTPS is used.
        HttpProtocol = UseHTTP ? HttpProtocol.Http : HttpProtocol.Https;
        //Server Type deception
        if (aml.Has(PProtocolType))
        {
            string tempProtocol = aml.GetStringDefault(PProtocolType, string.Empty);
            if (tempProtocol.Equals("EWS2007", StringComparison.InvariantCultureIgnoreCase))
            {
                ProtocolType = GetEmailProtocol.EWS;
            }
            else if (tempProtocol.Equals("EWS2010", StringComparison.InvariantCultureIgnoreCase))
            {
                ProtocolType = GetEmailProtocol.EWS;
            }
        }

        // Auth
        UserName = aml.GetStringDefault(PUserName, string.Empty);
        // The password is decrypted only when stored. When it is absent, Password keeps its
        // previous value instead of being cleared.
        if (aml.Has(PPassword)) Password = Decrypt(aml.GetStringDefault(PPassword, string.Empty));
        DomainName = aml.GetStringDefault(PDomainName, string.Empty);
        // The flag records whether the attribute exists, not whether it holds a non-empty URL.
        HasMailBoxURL = aml.Has(PMailBoxURL);
        Impersonate = aml.GetBooleanDefault(PImpersonate, false);
        IgnoreCertificate = aml.GetBooleanDefault(PIgnoreServerCert, false);
        Certificate = aml.GetStringDefault(PCertificate, string.Empty);
        if (aml.Has(PPassphrase)) Passphrase = Decrypt(aml.GetStringDefault(PPassphrase, string.Empty));
        // Each protocol stores a different set of attributes, so only the branch that matches
        // ProtocolType is read.
        if (ProtocolType == GetEmailProtocol.Webdav)
        {
            //Mail Box
            Timeout = aml.GetStringDefault(PTimeout, DExchangeTimeout);
            //Build URL
            if (HasMailBoxURL)
            {
                // The stored mailbox URL is split back into its parts and overrides the protocol,
                // server and address read above. For this reason it must stay after those reads.
                EWSUrlConstruct ewsUrlConstruct = Utility.BuildEWSUrlConstruct(aml.GetStringDefault(PMailBoxURL, string.Empty));
                HttpProtocol = ewsUrlConstruct.Protocol;
                // UseHTTP is kept in step with the protocol taken from the URL, so Save writes the
                // same scheme back.
                UseHTTP = ewsUrlConstruct.Protocol == HttpProtocol.Http;
                Server = ewsUrlConstruct.Server;
                EmailAddress = ewsUrlConstruct.EmailAddress;
            }
            // A stored USEFORM flag takes precedence over the authentication type read from
            // AUTHTYPE.
            if (aml.GetBooleanDefault(PUseForm, false))
            {
                WebDavAuthentication = WebDavAuthentication.Form;
            }
        }
        else if (ProtocolType == GetEmailProtocol.EWSOnline)
        {
            // Each cloud value is stored encrypted, and each is decrypted only when present. A
            // missing value keeps its previous content.
            if (aml.Has(PTenantId)) TenantId = Decrypt(aml.GetStringDefault(PTenantId, string.Empty));
            if (aml.Has(PClientID)) ClientId = Decrypt(aml.GetStringDefault(PClientID, string.Empty));
            if (aml.Has(PClientSecret)) ClientSecret = Decrypt(aml.GetStringDefault(PClientSecret, string.Empty));
        }
        else
        {
            //Auto Discover
            AutoDiscover = aml.GetBooleanDefault(PAutoDiscover, false);
            // This reads the same attribute already read at the top of the method.
            IgnoreCertificate = aml.GetBooleanDefault(PIgnoreServerCert, false);
            //Mail Exchange
            string tempAuthType = aml.GetStringDefault(PAuthType, string.Empty);
            // Default credentials are selected only when AUTHTYPE reads "default" in any case.
            // Save writes the Default enum name for this setting.
            if (tempAuthType.Equals("default", StringComparison.InvariantCultureIgnoreCase))
            {
                EWSUseDefault = true;
            }
            else
            {
                EWSUseDefault = false;
            }
        }
        //Proxy
        ProxyType = aml.GetEnumDefault<ProxyType>(PProxyType, ProxyType.None);
        // Proxy details are read only when a proxy is set. When ProxyType is None, the server,
        // port and credentials keep their previous values.
        if (ProxyType != ProxyType.None)
        {
            ProxyServer = aml.GetStringDefault(PProxyServer, string.Empty);
            // When the port is absent, the proxy port falls back to 1028, the same default Save
            // omits.
            ProxyPort = aml.GetStringDefault(PProxyPort, DProxyPort);
            if (ProxyType == ProxyType.Socks5 || ProxyType == ProxyType.Http)
            {
                // Both attributes must be present. A user name without a password, or a password
                // without a user name, is ignored.
                if (aml.Has(PProxyUserName) && aml.Has(PProxyPassword))
                {
                    ProxyUserName = aml.GetStringDefault(PProxyUserName, string.Empty);
                    // The proxy password is stored encrypted.
                    ProxyPassword = Decrypt(aml.GetStringDefault(PProxyPassword, string.Empty));
                }
            }
        }
    }

    /// <summary>
    /// Writes this binding to the specified Belvenex Markup Language
    /// </summary>
    /// <param name="aml">The writer to bind to</param>
    public override void Save(IAmlWriter aml)
    {
        // The base binder writes its shared attributes before the email ones.
        base.Save(aml);
        //Server Type
        if (ProtocolType != GetEmailProtocol.EWS)
            aml.SetEnumDefault(PProtocolType, ProtocolType, GetEmailProtocol.EWS);

        if (ProtocolType == GetEmailProtocol.Webdav)
        {
            //Server
            aml.SetStringDefault(PEmailAddress, EmailAddress, string.Empty);
            // USEHTTP is written only for HTTP. Load reads its absence as false, which means
            // HTTPS.
            if (HttpProtocol == HttpProtocol.Http)
                aml.SetString(PUseHttp, "YES", true);
            aml.SetStringDefault(PServer, Server, string.Empty);
            //Authentication
            if (WebDavAuthentication != WebDavAuthentication.Basic)
                aml.SetEnum(PAuthType, WebDavAuthentication);
            // With Default authentication, no user name, password or domain is stored.
            if (WebDavAuthentication != WebDavAuthentication.Default)
            {
                aml.SetStringDefault(PUserName, UserName, string.Empty);
                // The password is encrypted before it is written, and Load decrypts it.
                aml.SetStringDefault(PPassword, Encrypt(Password), string.Empty);
                aml.SetStringDefault(PDomainName, DomainName, string.Empty);
            }
            //Mail Box
            if (!CurrentFolder.Equals(DCurrentFolder, StringComparison.InvariantCultureIgnoreCase))
                aml.SetStringDefault(PCurrentFolder, CurrentFolder, DCurrentFolder);
            // When the timeout equals 100, it is left out. The Webdav branch of Load restores 100
            // when the attribute is absent.
            if (!Timeout.Equals(DExchangeTimeout, StringComparison.InvariantCultureIgnoreCase))
                aml.SetStringDefault(PTimeout, Timeout, DExchangeTimeout);
        }
        else if (ProtocolType == GetEmailProtocol.EWSOnline)
        {
            //General
            aml.SetStringDefault(PEmailAddress, EmailAddress, string.Empty);
            //Mail Exchange
            aml.SetStringDefault(PTenantId, Encrypt(TenantId), string.Empty);
            // The tenant, client id and secret are each encrypted separately, matching the three
            // decrypt calls in Load.
            aml.SetStringDefault(PClientID, Encrypt(ClientId), string.Empty);
            aml.SetStringDefault(PClientSecret, Encrypt(ClientSecret), string.Empty);
        }
        else
        {
            //General
            aml.SetStringDefault(PEmailAddress, EmailAddress, string.Empty);
            // IMAP and POP3 also store what Load reads for every protocol.
            if (ProtocolType == GetEmailProtocol.Imap || ProtocolType == GetEmailProtocol.Pop3)
            {
                aml.SetStringDefault(PPort, Port, DPop3Port);
                aml.SetEnumDefault(PSecurity, Security, Security.None);
                aml.SetStringDefault(PAuthType, AuthType, DAuthType);
                aml.SetStringDefault(PCertificate, Certificate, string.Empty);
                aml.SetStringDefault(PPassphrase, Encrypt(Passphrase), string.Empty);
            }
            //Auto Discover
            aml.SetBooleanDefault(PAutoDiscover, AutoDiscover, false);
            // With autodiscovery on, the scheme and server are not written, because the server is
            // discovered instead.
            if (!AutoDiscover)
            {
                if (HttpProtocol == HttpProtocol.Http)
                    aml.SetString(PUseHttp, "YES", true);
                aml.SetStringDefault(PServer, Server, string.Empty);
            }
            // A true value is written only when the flag is on. Load reads an absent flag as
            // false.
            if (IgnoreCertificate)
                aml.SetBoolean(PIgnoreServerCert, IgnoreCertificate);
            if (Impersonate)
                aml.SetBoolean(PImpersonate, Impersonate);
            // Credentials are stored only when default credentials are not used.
            if (!EWSUseDefault)
            {
                //Authentication
                aml.SetStringDefault(PUserName, UserName, string.Empty);
                aml.SetStringDefault(PPassword, Encrypt(Password), string.Empty);
                // A blank or whitespace domain is not written.
                if (!string.IsNullOrWhiteSpace(DomainName))
                    aml.SetStringDefault(PDomainName, DomainName, string.Empty);
            }
            else
            {
                // Default credentials are recorded as the Default enum name under AUTHTYPE. Load
                // recognises this name without regard to case.
                aml.SetEnum(PAuthType, WebDavAuthentication.Default);
            }
            //Mail Exchange
            if (!CurrentFolder.Equals(DCurrentFolder, StringComparison.InvariantCultureIgnoreCase))
                aml.SetString(PCurrentFolder, CurrentFolder, false);
            // When the timeout equals 60, it is not written. Load restores 60 when the attribute is
            // absent.
            if (!Timeout.Equals(DTimeout, StringComparison.InvariantCultureIgnoreCase))
                aml.SetString(PTimeout, Timeout, false);
        }
        //Proxy
        aml.SetEnum(PProxyType, ProxyType);
        if (ProxyType != ProxyType.None)
        {
            aml.SetStringDefault(PProxyServer, ProxyServer, string.Empty);
            // The port is written only when it differs from 1028, which Load restores when the
            // attribute is absent.
            if (!ProxyPort.Equals(DProxyPort))
                aml.SetString(PProxyPort, ProxyPort, false);
            // Proxy credentials are written only for SOCKS5 and HTTP proxies that have a user
            // name. The password is encrypted and written alongside, since Load needs both
            // attributes to restore either one.
            if (!string.IsNullOrEmpty(ProxyUserName) && (ProxyType == ProxyType.Socks5 || ProxyType == ProxyType.Http))
            {
                aml.SetStringDefault(PProxyUserName, ProxyUserName, string.Empty);
                aml.SetStringDefault(PProxyPassword, Encrypt(ProxyPassword), string.Empty);
            }
        }
    }
    #endregion
}
