/*
 * Runs a caller-supplied delegate under another Windows account. It logs the user on with
 * LogonUser and domain credentials, duplicates the resulting token, loads that user's profile,
 * impersonates the duplicate, and invokes the delegate. It then reverts the impersonation and
 * unloads the profile. The finally block closes whichever of the two token handles were opened,
 * whether or not a step throws. CredentialType supplies the numeric value passed to LogonUser as
 * its logon type.
 */
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace SmartPreviewService.Authorization
{
    public class Impersonater
    {
        /// <summary>
        /// Returns the delegate's result. If DuplicateToken returns 0, the delegate is never run
        /// and null is returned. LogonUser or profile-load failures throw a Win32Exception built
        /// from the last Win32 error.
        /// </summary>
        public static FetcherItemResponseMessage RunAs(string userName, string password, string domainName, 
            Func<FetcherItemResponseMessage> method)
        {
            IntPtr userHandle = IntPtr.Zero;
            IntPtr impersonatedUserHandle = IntPtr.Zero;
            FetcherItemResponseMessage returnedMessage = null;
            try
            {
                if (!NativeMethods.LogonUser(
                    userName,
                    domainName,
                    password,
                    (int)CredentialType.DomainPassword,
                    0,
                    out userHandle))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // A nonzero return means the duplicate handle is valid, and everything that
                // follows uses that handle rather than userHandle.
                if (NativeMethods.DuplicateToken(userHandle, 2, out impersonatedUserHandle) != 0)
                {
                    WindowsIdentity windowsIdentity = new WindowsIdentity(impersonatedUserHandle);

                    NativeMethods.ProfileInfo profile = new NativeMethods.ProfileInfo();
                    // dwSize must hold the struct's marshalled size before LoadUserProfile reads
                    // it.
                    profile.dwSize = Marshal.SizeOf(profile);
                    profile.lpUserName = userName;
                    profile.dwFlags = (int)NativeMethods.ProfileFlags.PI_NOUI;

                    // A false return or a zero hProfile both count as failure, and the throw still
                    // runs the finally block so both handles are closed.
                    if (!NativeMethods.LoadUserProfile(impersonatedUserHandle, ref profile)
                        || profile.hProfile == IntPtr.Zero)
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    // Undo reverts to the original identity before the using block disposes the
                    // context, so the profile is unloaded under the caller's own identity.
                    using (WindowsImpersonationContext context = windowsIdentity.Impersonate())
                    {
                        returnedMessage = method();
                        context.Undo();
                    }

                    NativeMethods.UnloadUserProfile(impersonatedUserHandle, profile.hProfile);

                }

                return returnedMessage;
            }
            finally
            {
                if (userHandle != IntPtr.Zero)
                    NativeMethods.CloseHandle(userHandle);

                if (impersonatedUserHandle != IntPtr.Zero)
                    NativeMethods.CloseHandle(impersonatedUserHandle);

            }
        }
    }

    /// <summary>
    /// Values run 0 to 4 in order, so DomainPassword is 2 when cast to int for LogonUser.
    /// </summary>
    public enum CredentialType : uint
    {
        None = 0,
        Generic,
        DomainPassword,
        DomainCertificate,
        DomainVisiblePassword,
    }
}
