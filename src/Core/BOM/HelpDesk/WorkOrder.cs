/*
 * Models help-desk work orders (incidents and assignments) and assignment templates, which share
 * the seven fields a change-management policy is matched against. WorkOrderPolicyFields holds
 * requestor, department, location, type, subtype, category and priority. ReadPolicyFields fills
 * these fields from a data record by column name. GetPolicyQuery copies them into a PolicyQuery
 * for matching. WorkOrder and AssignmentTemplate inherit these fields, and the two collection
 * classes are plain lists.
 */
using System.Collections.Generic;
using System.Data;
using TrackIt.Core.BOM.Rules;
using TrackIt.Core.DataAccess;

namespace TrackIt.Core.BOM.HelpDesk
{
    /// <summary>
    /// The fields of a work order that a change-management policy is matched against.
    /// </summary>
    public interface IWorkOrderPolicyFields
    {
        PolicyQuery GetPolicyQuery();
    }

    public class WorkOrderPolicyFields : IWorkOrderPolicyFields
    {
        public int? RequestorId { get; set; }

        public string Department { get; set; }

        public string Location { get; set; }

        public string Type { get; set; }

        public string SubType { get; set; }

        public string Category { get; set; }

        public string Priority { get; set; }

        public PolicyQuery GetPolicyQuery()
        {
            // The argument order must follow the PolicyQuery constructor exactly, because every
            // argument but the first is a string and a swap would compile but match the wrong
            // criterion.
            return new PolicyQuery(RequestorId, Department, Location, Type, SubType, Category, Priority);
        }

        /// <summary>
        /// TASKS and AssignmentTemplate rows name the policy fields alike.
        /// </summary>
        internal void ReadPolicyFields(IDataRecord record)
        {
            // RequestorId is the only nullable number here; a null column gives null rather than
            // 0.
            RequestorId = record.GetNullableInt("RequestorId");
            Department = record.GetString("Department");
            Location = record.GetString("Location");
            Type = record.GetString("Type");
            SubType = record.GetString("SubType");
            Category = record.GetString("Category");
            Priority = record.GetString("Priority");
        }
    }

    public class WorkOrder : WorkOrderPolicyFields
    {
        public int Id { get; set; }

        public IWorkOrderPolicyFields WorkOrderPolicyFieldsWrapper
        {
            get
            {
                // Returns this same object seen through the interface, so a holder can only ask it
                // for a PolicyQuery.
                return this;
            }
        }
    }

    public class Incident : WorkOrder
    {
    }

    public class Assignment : WorkOrder
    {
        public int IncidentId { get; set; }
    }

    public class AssignmentCollection : List<Assignment>
    {
    }

    public class IncidentTemplate
    {
        public int Id { get; set; }
    }

    public class AssignmentTemplate : WorkOrderPolicyFields
    {
        public int Id { get; set; }

        public int IncidentTemplateId { get; set; }
    }

    public class AssignmentTemplateCollection : List<AssignmentTemplate>
    {
    }
}
