/*
 * Application page that adds or edits a fetcher type mapping in the service locator configuration.
 * With a "scheme" query string it loads that mapping and fills the form; without one it adds a new
 * mapping. On submit it checks the assembly and class, parses the parameter text and appends the
 * credentials. When editing it removes the old mapping, then registers the new one and redirects
 * to Fetchers.aspx. Credentials are kept out of the free-form parameter box: the name, UserName
 * and password keys are edited only through the user and password fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security;
using RallaRen.Library.Entities;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using RallaRen.LongitudePreviewServices.Logger.ServiceLocation;
using RallaRen.LongitudePreviewServices.LongitudeService.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace RallaRen.LongitudePreviewServices.LongitudeService.Layouts.LongitudeService
{
    public class AddNewFetcher : LayoutsPageBase
    {
        private const string FetcherExistsMessage =
            "A fetcher with that scheme already exists. Please delete the existing fetcher before proceeding";
        /// <summary>
        /// Placeholder for an escaped separator ("\;" or "\:") while the text is split; it is
        /// turned back into the bare character afterwards, so typed text equal to this placeholder
        /// also becomes that character.
        /// </summary>
        private const string ReplacementString = "#&*rand!@%";

        /// <summary>
        /// The user is read from "name" first and then from "UserName"; only "name" is ever
        /// written.
        /// </summary>
        private const string FetcherUserParameterLegacyKey = "UserName";
        private const string FetcherUserParameterKey = "name";

        private const string FetcherPasswordParameterKey = "password";


        protected void Page_Load(object sender, EventArgs e)
        {
            // The form is filled only on the first GET, so values typed by the user survive
            // postbacks.
            if (!IsPostBack)
            {
                TypeMapping fetcher = LoadFetcher();
                if (fetcher != null)
                {
                    InitializeUI(fetcher);
                }
            }
        }

        /// <summary>
        /// Returns null when there is no scheme in the query string, which the page treats as add
        /// mode.
        /// </summary>
        private TypeMapping LoadFetcher()
        {
            var scheme = Request.QueryString["scheme"];
            if (!string.IsNullOrEmpty(scheme))
            {
                return LoadFetcher(scheme);
            }
            return null;
        }

        /// <summary>
        /// Matches the key case-insensitively and requires FromType to be Fetcher's
        /// assembly-qualified name. First throws when nothing matches, which is rethrown as a
        /// generic exception, so an unknown scheme fails the page instead of falling back to add
        /// mode.
        /// </summary>
        [SecuritySafeCritical]
        private TypeMapping LoadFetcher(string scheme)
        {
            var locatorConfig = SharePointServiceLocator.GetCurrent().GetInstance<ILongitudeServiceLocatorConfig>();
            try
            {
                return locatorConfig.GetTypeMappings().First(a => a.Key.Equals(scheme, StringComparison.InvariantCultureIgnoreCase)
                    && typeof(Fetcher).AssemblyQualifiedName == a.FromType);
            }
            catch (InvalidOperationException)    
            {
                throw new Exception("Fetcher has not been found");
            }
        }

        private void InitializeUI(TypeMapping fetcher)
        {
            TxtScheme.Text = fetcher.Key;
            // ToType is stored as "Class, Assembly" (see the registration in BtnAddOnClick), so
            // the class is the text before the first comma; a comma must be present or Substring
            // throws.
            TxtClass.Text = fetcher.ToType.Substring(0, fetcher.ToType.IndexOf(','));
            TxtAssembly.Text = fetcher.ToAssembly;
            TxtUser.Text = GetUser(fetcher.Parameters);
            // The stored password is never shown; the box only records whether one exists.
            TxtPassword.EditingPreviouslySavedPassword = !string.IsNullOrEmpty(GetPassword(fetcher.Parameters));
            // Rebuilds the "key: value;" text with ':' and ';' escaped. For example, key "a:b"
            // with value "x;y" becomes "a\:b: x\;y;". The null seed leaves the box empty when
            // there are no extra parameters.
            var additionalParameters = FilterAdditionalParameters(fetcher.Parameters)
                .Aggregate((string)null, (string current, NameValuePair<string, object> parameter) =>
                    current +
                    $"{parameter.Key.Replace(":", "\\:").Replace(";", "\\;")}: {parameter.Value.ToString().Replace(":", "\\:").Replace(";", "\\;")};"
                );
            TxtParam.Text = additionalParameters;
        }

        protected void CheckAssemblyOnClick(object sender, EventArgs e)
        {
            // Only clears a previous error; it performs no check itself.
            LitError.Visible = false;
        }

        /// <summary>
        /// Loads the assembly by name and resolves the class case-insensitively, throwing if it is
        /// missing, then requires the type to derive from Fetcher. It returns true or throws; it
        /// never returns false. Every failure, including the not-a-fetcher case, is rewrapped with
        /// a "Type not found: " message.
        /// </summary>
        [SecuritySafeCritical]
        private bool CheckAssembly()
        {
            var assemblyName = TxtAssembly.Text.Trim();
            var className = TxtClass.Text.Trim();

            try
            {
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    var loadedType = Assembly.Load(assemblyName).GetType(className, true, true);
                    var loadedFetcherType = typeof(Fetcher);

                    if (!loadedFetcherType.IsAssignableFrom(loadedType))
                    {
                        throw new Exception("Type found is not fetcher").CreateFaultException();
                    }
                });
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception("Type not found: " + ex.Message).CreateFaultException();
            }
        }

        [SecuritySafeCritical]
        protected void BtnAddOnClick(object sender, EventArgs e)
        {
            LitError.Visible = false;
            // Runs all server validators (assembly, parameters, URL template, user) before IsValid
            // is read.
            Validate();
            if (IsValid)
            {
                try
                {
                    if (CheckAssembly())
                    {
                        // In edit mode the stored password is kept when the password box was not
                        // changed.
                        var fetcher = LoadFetcher();
                        var oldPassword = fetcher == null ? null : GetPassword(fetcher.Parameters);
                        var additionalParameters = GetParameters(TxtParam.Text, oldPassword);
                        var locatorConfig =
                            SharePointServiceLocator.GetCurrent()
                                .GetInstance<ILongitudeServiceLocatorConfig>();
                        var existingScheme = Request.QueryString["scheme"];
                        var scheme = TxtScheme.Text.Trim();

                        if (IsSchemeExist(locatorConfig.GetTypeMappings(), scheme)
                            && !(existingScheme != null && existingScheme.Equals(scheme, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            throw new Exception(FetcherExistsMessage);
                        }

                        // The old key is removed before the new mapping is registered, so a
                        // renamed scheme leaves no stale entry. If registration then throws, the
                        // old mapping is already gone.
                        if (!string.IsNullOrEmpty(existingScheme))  //Edit 
                        {
                            locatorConfig.RemoveTypeMapping<Fetcher>(existingScheme);
                        }

                        // ToType is written as "Class, Assembly", the form that InitializeUI
                        // splits on the first comma.
                        locatorConfig.RegisterUnsafeTypeMapping(
                            scheme,
                            typeof(Fetcher).Assembly.FullName,
                            typeof(Fetcher).AssemblyQualifiedName,
                            TxtAssembly.Text.Trim(),
                            TxtClass.Text.Trim() + ", " + TxtAssembly.Text.Trim(),
                            InstantiationType.AsNewObject,
                            additionalParameters);

                        Response.Redirect("Fetchers.aspx");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a duplicate scheme, is shown on the page and no
                    // redirect happens.
                    LitError.Text = ex.Message;
                    LitError.Visible = true;
                }
            }
        }

        /// <summary>
        /// A null list counts as no match; keys are compared case-insensitively.
        /// </summary>
        private static bool IsSchemeExist(List<TypeMapping> mappings, string schemeEntered)
        {
            return mappings != null && mappings
                .Any(typeMap => typeMap.Key.Equals(schemeEntered, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Parses "key: value;" text into result, with "\;" and "\:" as escaped separators. For
        /// example, "a: 1; b\:c: 2" gives (a, 1) and (b:c, 2). Each entry must split into exactly
        /// two non-empty parts, so "a" and "a: b: c" throw, while "a::b" gives (a, b). A key that
        /// matches one already in result, ignoring case, throws. Empty text adds nothing, and
        /// values are stored as strings.
        /// </summary>
        protected void SetAdditionalParameters(List<NameValuePair<string, object>> result, string paramString )
        {
            var parameters = paramString
                        .Replace("\\;", ReplacementString)
                        .Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(a => a.Replace(ReplacementString, ";").Trim());
            foreach (var parameter in parameters)
            {
                var pairArr = parameter
                    .Replace("\\:", ReplacementString)
                    .Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(a => a.Replace(ReplacementString, ":").Trim())
                    .ToArray();
                if (pairArr.Length != 2)
                    throw new FormatException("Invalid parameter string format");
                if (result.Any(a => a.Key.Equals(pairArr[0], StringComparison.InvariantCultureIgnoreCase)))
                    throw new FormatException("Parameters string contains two keys with the same name");
                result.Add(new NameValuePair<string, object>( pairArr[0], pairArr[1]));
            }
        }

        /// <summary>
        /// Parses the box, then strips any credential keys typed there. Name and password are
        /// appended only when a user is given: the new password if it was changed, otherwise the
        /// stored one (null when adding). With no user, no credentials are saved, even if some were
        /// stored before.
        /// </summary>
        protected List<NameValuePair<string, object>> GetParameters(string paramString, string oldPassword)
        {
            List<NameValuePair<string, object>> result = new List<NameValuePair<string, object>>();
            SetAdditionalParameters(result, paramString);
            result = FilterAdditionalParameters(result);
            if (!string.IsNullOrWhiteSpace(TxtUser.Text))
            {
                SetUser(result, TxtUser.Text.Trim());
                SetPassword(result, TxtPassword.PasswordWasChanged ? TxtPassword.Password : oldPassword);
            }
            return result;
        }

        /// <summary>
        /// Reports CheckAssembly's message as the validator error; LitOk shows success.
        /// </summary>
        protected void AssemblyValidate(object source, System.Web.UI.WebControls.ServerValidateEventArgs args)
        {
            try
            {
                this.CheckAssembly();
                LitOk.Visible = true;
                args.IsValid = true;
            }
            catch (Exception ex)
            {
                args.IsValid = false;
                LitOk.Visible = false;
                ValidatorAssembly.ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Parses into a scratch list only to surface format errors; the result is discarded.
        /// </summary>
        protected void ValidatorParametersOnServerValidate(object source, System.Web.UI.WebControls.ServerValidateEventArgs args)
        {
            try
            {
                var result = new List<NameValuePair<string, object>>();
                this.SetAdditionalParameters(result, args.Value);
                args.IsValid = true;
            }
            catch (Exception ex)
            {
                args.IsValid = false;
                ValidatorParameters.ErrorMessage = ex.Message;
            }
        }

        protected void UrlTemplateOnServerValidate(object source, System.Web.UI.WebControls.ServerValidateEventArgs args)
        {
            var entered = args.Value.Trim();
            // Valid only when all three Rule checks pass on the trimmed template.
            args.IsValid = Rule.EndsWithStar(entered) && Rule.OnlyOneStar(entered)
                && Rule.MatchesStartsWithTemplate(entered);
        }

        protected void UserOnServerValidate(object source, System.Web.UI.WebControls.ServerValidateEventArgs args)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(args.Value))
                {
                    args.IsValid = true;
                }
                else
                {
                    args.IsValid = args.Value.Contains("\\") || args.Value.Contains("@");
                }
            }
            catch (Exception ex)
            {
                args.IsValid = false;
                ValidatorParameters.ErrorMessage = ex.Message;
            }
        }

        private static object GetParameter(List<NameValuePair<string, object>> fetcherParameters, string key)
        {
            // Returns the value of the first parameter whose key matches, ignoring case.
            return fetcherParameters
                .FirstOrDefault(
                    x => x.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase)).Value;
        }

        private static string GetUser(List<NameValuePair<string, object>> fetcherParameters)
        {
            return (string)GetParameter(fetcherParameters, FetcherUserParameterKey)
                ?? (string)GetParameter(fetcherParameters, FetcherUserParameterLegacyKey);
        }

        private static string GetPassword(List<NameValuePair<string, object>> fetcherParameters)
        {
            return (string)GetParameter(fetcherParameters, FetcherPasswordParameterKey);
        }

        /// <summary>
        /// Appends without removing existing entries; GetParameters calls this only after
        /// filtering, so no duplicate key appears.
        /// </summary>
        private static void SetUser(List<NameValuePair<string, object>> fetcherParameters, string value)
        {
            fetcherParameters.Add(new NameValuePair<string, object>(FetcherUserParameterKey, value));
        }

        private static void SetPassword(List<NameValuePair<string, object>> fetcherParameters, string value)
        {
            fetcherParameters.Add(new NameValuePair<string, object>(FetcherPasswordParameterKey, value));
        }

        /// <summary>
        /// Returns a new list without the name, UserName and password keys, compared ignoring case.
        /// </summary>
        private static List<NameValuePair<string, object>> FilterAdditionalParameters(List<NameValuePair<string, object>> fetcherParameters)
        {
            return fetcherParameters
                .Where(
                    x =>
                        !x.Key.Equals(FetcherUserParameterKey,
                            StringComparison.InvariantCultureIgnoreCase) &&
                        !x.Key.Equals(FetcherUserParameterLegacyKey, StringComparison.InvariantCultureIgnoreCase) &&
                        !x.Key.Equals(FetcherPasswordParameterKey,
                            StringComparison.InvariantCultureIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Control fields bound to the page markup by their IDs.
        /// </summary>
        protected Microsoft.SharePoint.WebControls.CssRegistration CssRegistration1;
        protected Microsoft.SharePoint.WebControls.FormDigest FormDigest1;
        protected System.Web.UI.WebControls.Literal LitError;
        protected Microsoft.SharePoint.WebControls.InputFormTextBox TxtClass;
        protected Microsoft.SharePoint.WebControls.InputFormRequiredFieldValidator ClassNameValidator;
        protected Microsoft.SharePoint.WebControls.InputFormTextBox TxtAssembly;
        protected Microsoft.SharePoint.WebControls.InputFormRequiredFieldValidator AssemblyValidator;
        protected Microsoft.SharePoint.WebControls.InputFormCustomValidator ValidatorAssembly;
        protected System.Web.UI.WebControls.Literal LitOk;
        protected Microsoft.SharePoint.WebControls.InputFormTextBox TxtScheme;
        protected Microsoft.SharePoint.WebControls.InputFormRequiredFieldValidator SchemeValidator;
        
        protected Microsoft.SharePoint.WebControls.InputFormTextBox TxtUser;
        protected Microsoft.SharePoint.WebControls.PasswordTextBox TxtPassword;
        protected Microsoft.SharePoint.WebControls.InputFormTextBox TxtParam;
        protected Microsoft.SharePoint.WebControls.InputFormCustomValidator ValidatorParameters;
        protected System.Web.UI.WebControls.Button BtnAdd;
    }
}
