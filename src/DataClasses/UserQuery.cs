/*
 * Holds one saved query's name, id, owner, sharing flag and returned entity details, with no
 * behavior.
 */
using System;

namespace PersonalViewManager.DataClasses
{
    public class UserQuery
    {
        public string UserQueryName { get; set; }
        public Guid UserQueryId { get; set; }
        public Guid OwnerId { get; set; }
        public string IsShared { get; set; }
        /// <summary>
        /// A string here, unlike the Int32 ObjectTypeCode on CrmEntity.
        /// </summary>
        public string ReturnedTypeCode { get; set; }
        public string CrmEntityDisplayName { get; set; }
        public string CrmEntitySchemaName { get; set; }
        public string ImageUrl { get; set; }
    }
}
