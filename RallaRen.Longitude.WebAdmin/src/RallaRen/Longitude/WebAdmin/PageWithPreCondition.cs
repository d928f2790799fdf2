/*
 * Base page that runs the chain from the abstract PreCondition property during OnInit, after
 * base.OnInit, so a failing check redirects before Load.
 */
using System;
using System.Web.UI;

namespace RallaRen.Longitude.WebAdmin
{

    public abstract class PageWithPreCondition : System.Web.UI.Page
    {
        #region Other Methods

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            EnsurePrecondition();
        }

        private void EnsurePrecondition()
        {
            PreCondition.Ensure();
        }

        /// <summary>
        /// Read once per request; the pages shown build a new chain on each get.
        /// </summary>
        protected abstract PagePreCondition PreCondition { get; }

        #endregion
    }
}
