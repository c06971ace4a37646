namespace Sysatia.Core;

/// <summary>
/// Runtime parameters required by a Sysatia mount.
/// </summary>
/// <param name="Host">Server IP address or DNS name.</param>
/// <param name="Port">Server TCP port.</param>
/// <param name="CertificateThumbprint">Thumbprint of the local client certificate.</param>
/// <param name="ServerFingerprint">Thumbprint of the server certificate.</param>
/// <param name="MountPoint">Windows drive letter or usable local directory where the share appears.</param>
/// <param name="TraceRequests">Console output of received protocol messages.</param>
/// <param name="ShareId">Identifier of the share to mount. Required when the server exposes several.</param>
public sealed record MountConfig(string Host,
                                 int Port,
                                 string CertificateThumbprint,
                                 string ServerFingerprint,
                                 string MountPoint,
                                 bool TraceRequests = false,
                                 Guid? ShareId = null);
