namespace TrackIt.Core.ServiceManagement.HelpDesk.Monitoring
{
    /// <summary>
    /// Who a monitor tells of a work order: its assignment group, the group and its assigned
    /// technician, or a predefined list.
    /// </summary>
    public enum NotificationType
    {
        AssignmentGroup,
        AssignmentGroupAndAssignee,
        PredefinedList
    }
}
