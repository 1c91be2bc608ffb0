/*
 * Records a session identifier, index and start date, with value equality over all three fields
 * and a hash built from the identifier alone, so instances that are equal also hash alike.
 */
using System;

namespace X2Sdk.Models;

public class BaseUnitContext
{
    public string SessionId { get; private set; }
    public uint SessionIndex { get; private set; }
    public DateTime SessionStartDate { get; private set; }

    internal BaseUnitContext(string sessionId, uint sessionIndex, DateTime sessionStartDate)
    {
        if (sessionId == null) throw new ArgumentNullException(nameof(sessionId));

        SessionId = sessionId;
        SessionIndex = sessionIndex;
        SessionStartDate = sessionStartDate;
    }

    public override bool Equals(object obj)
    {
        if (obj is not BaseUnitContext other)
            return false;

        var result1 = other.SessionId == SessionId;
        var result2 = other.SessionIndex == SessionIndex;
        // DateTime.Equals compares ticks only, so two dates with the same ticks but a different
        // Kind still count as equal.
        var result3 = other.SessionStartDate.Equals(SessionStartDate);
        return result1 && result2 && result3;
    }

    public override int GetHashCode()
    {
        // Note: Not guaranteed to be unique for different instances.
        return SessionId.GetHashCode();
    }
}
