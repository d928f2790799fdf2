/*
 * Holds preview data in two serializable classes, one pairing an item URL with an integer status
 * and one pairing a status with user ids, whose update methods return the same instance for
 * chaining.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Caching;
using System.Web.Services;
using RallaRen.Encryption;

namespace SmartPreviewAppWeb.Utilities
{
    [Serializable]
    public class PreviewStatus
    {
        private string _itemUrl;
        private int _status;

        public string ItemUrl
        {
            get { return _itemUrl; }
            set { _itemUrl = value; }
        }

        public int Status
        {
            get { return _status; }
            set { _status = value; }
        }
    }
    
    [Serializable]
    public class PreviewState
    {

        private int _status;
        private List<String> _usersIds;

        public int Status
        {
            get { return _status; }
            set { _status = value; }
        }

        public List<string> UsersIds
        {
            get { return _usersIds; }
            set { _usersIds = value; }
        }

        /// <summary>
        /// Sets Status without any range check and returns this, so
        /// state.UpdateStatus(2).UpdatePermissions(ids) works.
        /// </summary>
        public PreviewState UpdateStatus(int newStatus)
        {
            Status = newStatus;
            return this;
        }

        /// <summary>
        /// Keeps the caller's list itself, so later changes to it show through UsersIds; null is
        /// accepted.
        /// </summary>
        public PreviewState UpdatePermissions(List<String> userIds)
        {
            UsersIds = userIds;
            return this;
        }

      
    }
}
