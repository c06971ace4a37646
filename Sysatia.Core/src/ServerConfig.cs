namespace Sysatia.Core;

/// <summary>
/// Runtime parameters required to start a Sysatia file server.
/// </summary>
/// <param name="Root">Directory whose subdirectories and files are exported through their real path on the server.</param>
/// <param name="Port">TCP port listened on.</param>
/// <param name="CertificateThumbprint">Thumbprint of the X509 certificate presented by this server.</param>
/// <param name="Peers">Allowed clients. The key is a client certificate thumbprint; the value is its access right.</param>
/// <param name="BindAddress">IP address the server listens on. Defaults to 0.0.0.0 (all interfaces).</param>
public sealed record ServerConfig(string Root,
                                  int Port,
                                  string CertificateThumbprint,
                                  Dictionary<string, ShareRight> Peers,
                                  string BindAddress = "0.0.0.0");
