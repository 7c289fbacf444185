/*
 * Reports whether the process has an MSIX package identity by calling GetCurrentPackageFullName
 * once and caching the result, and a settable override takes precedence over it for tests.
 */
using System.Runtime.InteropServices;

namespace HiddenPadWin.Core;

/// <summary>
/// Détecte si le processus tourne en tant que package MSIX, via l’API Win32
/// <c>GetCurrentPackageFullName</c>.
/// </summary>
public static partial class MsixPackagingHelper
{
    /// <summary>
    /// Résultat de la détection, calculé une seule fois.
    /// </summary>
    private static readonly Lazy<bool> s_isPackaged = new(DetectPackagedMsix);

    /// <summary>
    /// Vrai quand le processus courant appartient à un package MSIX, sauf si
    /// <see cref="PackagedOverrideForTests"/> impose une valeur.
    /// </summary>
    public static bool IsPackagedMsix() => PackagedOverrideForTests ?? s_isPackaged.Value;

    /// <summary>
    /// Surcharge pour les tests des deux branches (<c>true</c>/<c>false</c>).
    /// <c>null</c> = détection réelle.
    /// </summary>
    internal static bool? PackagedOverrideForTests { get; set; }

    /// <summary>
    /// Kept apart from the native call so tests can pass return codes straight in; for example, 122
    /// gives true, while 15700 or any other unlisted code gives false.
    /// </summary>
    internal static bool InterpretPackageFullNameResult(int rc)
    {
        // ERROR_SUCCESS ou ERROR_INSUFFICIENT_BUFFER : le processus a une identité de package.
        // Tout autre code (dont APPMODEL_ERROR_NO_PACKAGE) : build non packagé.
        if (rc == ERROR_SUCCESS || rc == ERROR_INSUFFICIENT_BUFFER)
            return true;
        return false;
    }

    private static bool DetectPackagedMsix()
    {
        try
        {
            // Appel avec une longueur nulle et un tampon nul : seule la nature du code retour compte.
            uint length = 0;
            // In a packaged process, a zero length with no buffer yields the insufficient-buffer
            // code rather than a copied name.
            var rc = GetCurrentPackageFullName(ref length, IntPtr.Zero);
            // Returns the same result InterpretPackageFullNameResult would give for this code.
            if (rc == APPMODEL_ERROR_NO_PACKAGE)
                return false;

            return InterpretPackageFullNameResult(rc);
        }
        catch (EntryPointNotFoundException)
        {
            // API absente : considérer le processus comme non packagé.
            return false;
        }
        catch (DllNotFoundException)
        {
            // A missing kernel32 also counts as unpackaged.
            return false;
        }
    }

    /// <summary>
    /// Win32 result codes compared with the native return value.
    /// </summary>
    internal const int ERROR_SUCCESS = 0;
    internal const int ERROR_INSUFFICIENT_BUFFER = 122;
    internal const int APPMODEL_ERROR_NO_PACKAGE = 15700;

    /// <summary>
    /// LibraryImport generates the marshalling stub from source, so the class must be partial.
    /// </summary>
    [LibraryImport("kernel32.dll", EntryPoint = "GetCurrentPackageFullName")]
    private static partial int GetCurrentPackageFullName(ref uint packageFullNameLength, IntPtr packageFullName);
}
