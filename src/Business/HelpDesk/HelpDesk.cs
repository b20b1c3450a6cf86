using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Utility.Common;

namespace TrackIt.Business.HelpDesk
{
    public static class HelpDeskFactory
    {
        public static HelpDesk GetInstance(SecurityCredentials credentials)
        {
            return new HelpDesk(credentials);
        }
    }

    /// <summary>
    /// The help desk's work orders and its operating hours, as change management uses them.
    /// </summary>
    public class HelpDesk : IDisposable
    {
        public HelpDesk(SecurityCredentials credentials)
        {
            ValueUtility.AssertNotNullObject("credentials", credentials);
        }

        public AssignmentCollection FindAllAssignments(DBSession session, int incidentId)
        {
            ValueUtility.AssertNotNullObject("session", session);

            var assignments = new AssignmentCollection();
            assignments.AddRange(session.Read("select * from TASKS where ParentWOID = @p0 order by WOID", record =>
            {
                var assignment = new Assignment { Id = record.GetInt("WOID"), IncidentId = incidentId };
                assignment.ReadPolicyFields(record);
                return assignment;
            }, incidentId));
            return assignments;
        }

        public AssignmentTemplateCollection FindAllAssignmentTemplates(DBSession session, int incidentTemplateId)
        {
            ValueUtility.AssertNotNullObject("session", session);

            var templates = new AssignmentTemplateCollection();
            templates.AddRange(session.Read("select * from AssignmentTemplate where IncidentTemplateId = @p0 order by Id", record =>
            {
                var template = new AssignmentTemplate { Id = record.GetInt("Id"), IncidentTemplateId = incidentTemplateId };
                template.ReadPolicyFields(record);
                return template;
            }, incidentTemplateId));
            return templates;
        }

        /// <summary>
        /// Without operating hours (or with none defined) this is plain addition. With them, a start
        /// outside open hours first moves to the next opening, each day steps to the same time on the
        /// next open day, and hours and minutes count only open time.
        /// </summary>
        public DateTime AddTimeToDateTime(DBSession session, DateTime start, int days, int hours, int minutes, bool obeyOperatingHours)
        {
            ValueUtility.AssertNotNullObject("session", session);

            Dictionary<DayOfWeek, (TimeSpan Open, TimeSpan Close)> schedule = obeyOperatingHours ? ReadOperatingHours(session) : null;
            if (schedule == null || schedule.Count == 0)
            {
                return start.AddDays(days).AddHours(hours).AddMinutes(minutes);
            }

            DateTime time = NextOpening(schedule, start);
            for (int day = 0; day < days; day++)
            {
                DateTime next = time.AddDays(1);
                while (!schedule.ContainsKey(next.DayOfWeek))
                {
                    next = next.AddDays(1);
                }
                time = next;
            }

            // The same time on a day with other hours may fall outside them.
            time = NextOpening(schedule, time);
            TimeSpan remaining = new TimeSpan(hours, minutes, 0);
            while (true)
            {
                TimeSpan open = time.Date + schedule[time.DayOfWeek].Close - time;
                if (remaining <= open)
                {
                    return time + remaining;
                }
                remaining -= open;
                time = NextOpening(schedule, time.Date.AddDays(1));
            }
        }

        public void Dispose()
        {
        }

        private static Dictionary<DayOfWeek, (TimeSpan Open, TimeSpan Close)> ReadOperatingHours(DBSession session)
        {
            return session.Read("select * from OperatingHours", r => (
                    Day: (DayOfWeek)r.GetInt("DayOfWeek"),
                    Open: TimeSpan.Parse(r.GetString("OpenTime"), CultureInfo.InvariantCulture),
                    Close: TimeSpan.Parse(r.GetString("CloseTime"), CultureInfo.InvariantCulture)))
                .ToDictionary(h => h.Day, h => (h.Open, h.Close));
        }

        /// <summary>
        /// The time itself when it falls within open hours, else the next opening after it.
        /// </summary>
        private static DateTime NextOpening(Dictionary<DayOfWeek, (TimeSpan Open, TimeSpan Close)> schedule, DateTime time)
        {
            for (DateTime date = time.Date; ; date = date.AddDays(1))
            {
                if (schedule.TryGetValue(date.DayOfWeek, out var hours) && time < date + hours.Close)
                {
                    return time > date + hours.Open ? time : date + hours.Open;
                }
            }
        }
    }
}
