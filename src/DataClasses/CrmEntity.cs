/*
 * Holds an entity's display name, schema name and integer object type code, with no behavior.
 */
using System;

namespace PersonalViewManager.DataClasses
{
    public class CrmEntity
    {
        public string EntityDisplayName { get; set; }
        public string EntitySchemaName { get; set; }
        public Int32 ObjectTypeCode { get; set; }
    }
}
