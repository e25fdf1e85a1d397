/*
 * Shows a certificate in the Windows certificate dialog, over a WPF window, by handing the
 * certificate's native context and the window's handle to cryptui.
 */
namespace ObreVia.Sign;

using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Interop;

/// <summary>The certificate dialog of Windows.</summary>
public static class CertificateViewer
{
  [DllImport("cryptui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern bool CryptUIDlgViewContext(uint contextType, nint context, nint window, string? title,
    uint flags, nint reserved);

  /// <summary>Shows the certificate in the usual Windows dialog.</summary>
  public static void Show(Window owner, X509Certificate2 certificate)
  {
    // The handle is zero if the owner window has not been created yet; the dialog then has no
    // owner.
    var hwnd = new WindowInteropHelper(owner).Handle;
    // The call is modal, so it returns only once the user closes the dialog.
    CryptUIDlgViewContext(1 /* CERT_STORE_CERTIFICATE_CONTEXT */, certificate.Handle, hwnd, null, 0, 0);
  }
}
