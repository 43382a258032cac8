/*
 * A supplier with its identifier, society and import alias, plus who created it, who last updated
 * it, and when.
 */
using System;

namespace Common.Model
{
    public class SupplierModel
    {
        public long ID { get; set; }
        public string Society { get; set; }
        public string ImportAlias { get; set; }
        public string CreatedBy { get; set; }
        public string UpdateBy { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime UpdateDate { get; set; }
    }
}
