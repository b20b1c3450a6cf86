/*
 * Lists approval workflow summaries from requestForChangePreview, one per row in Id order, through
 * a single shared DAO instance. Map turns each row into an ApprovalWorkflowInfo.
 */
using System;
using System.Data;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.DataAccess;
using TrackIt.Utility.Common;

namespace TrackIt.Core.DAO.ChangeManagement
{
    public class ApprovalWorkflowDAO
    {
        private static readonly ApprovalWorkflowDAO SharedInstance = new ApprovalWorkflowDAO();

        public static ApprovalWorkflowDAO Instance()
        {
            return SharedInstance;
        }

        public ApprovalWorkflowInfoCollection GetAllInfos(DBSession session)
        {
            ValueUtility.AssertNotNullObject("session", session);

            var infos = new ApprovalWorkflowInfoCollection();
            infos.AddRange(session.Read("select Id, WOID, PolicyName, Status, DueDate from requestForChangePreview order by Id", Map));
            return infos;
        }

        private static ApprovalWorkflowInfo Map(IDataRecord record)
        {
            // Status must be the exact name of a RequestForChangeStatus member, or Enum.Parse
            // throws and the whole read fails. A null DueDate stays null.
            return new ApprovalWorkflowInfo
            {
                RequestForChangeId = record.GetInt("Id"),
                WorkOrderId = record.GetInt("WOID"),
                PolicyName = record.GetString("PolicyName"),
                Status = Enum.Parse<RequestForChangeStatus>(record.GetString("Status")),
                DueDate = record.GetNullableDateTime("DueDate")
            };
        }
    }
}
