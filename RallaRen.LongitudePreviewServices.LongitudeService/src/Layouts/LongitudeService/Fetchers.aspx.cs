/*
 * Shows the fetcher type mappings registered in the service locator configuration in a grid and
 * lets an administrator delete one by its key. Each load rebinds the grid, and a delete removes
 * the mapping and then rebinds again.
 */
using System;
using System.Linq;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using RallaRen.LongitudePreviewServices.Logger.ServiceLocation;
using Microsoft.SharePoint.WebControls;
using RallaRen.LongitudePreviewServices.Logger;

namespace RallaRen.LongitudePreviewServices.LongitudeService.Layouts.LongitudeService
{
    public partial class Fetchers : LayoutsPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            LoadFetchersInTable();
        }

        [System.Security.SecuritySafeCritical]
        private void LoadFetchersInTable()
        {
            // Keeps only mappings from Fetcher's assembly-qualified name. Name is ToType up to its
            // first comma, so "A.B.C, Asm, ..." shows as "A.B.C".
            var fetchers = SharePointServiceLocator.GetCurrent().GetInstance<ILongitudeServiceLocatorConfig>().GetTypeMappings().Where(mapping => mapping.FromType == typeof (Fetcher).AssemblyQualifiedName).Select(mapping => new
                {
                    Name = mapping.ToType.Substring(0, mapping.ToType.IndexOf(',')),
                    Assembly = mapping.ToAssembly,
                    Key = mapping.Key
                });

            GridFetchers.DataSource = fetchers;
            GridFetchers.DataBind();
        }

        [System.Security.SecuritySafeCritical]
        protected void DeleteFetcherClick(object sender, EventArgs e)
        {
            var button = sender as SPLinkButton;
            if (button != null)
            {
                // The clicked button's CommandArgument is used as the mapping key. The grid is
                // rebound afterwards because Page_Load had already bound the list before this
                // mapping was removed.
                SharePointServiceLocator.GetCurrent().GetInstance<ILongitudeServiceLocatorConfig>().RemoveTypeMapping<Fetcher>(button.CommandArgument);
                LoadFetchersInTable();
            }
        }
    }
}
