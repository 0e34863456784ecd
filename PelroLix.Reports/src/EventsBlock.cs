/*
 * Renders a time-ordered list of measurement events into a QuestPDF column for a report. The
 * constructor sorts the events once, and Compose then draws each one as a header row with the
 * time, a localized event type and an optional origin. When HasDetails allows it, an indented
 * block follows, filled by ComposeDetails through a type switch on the event's runtime class. The
 * Humanize helpers turn enums, old/new value diffs and excluded ranges into localized lines
 * through the shared IStringLocalizer. ComposeValueProfile and ComposeValueLimits lay out a value
 * profile as side-by-side columns of thresholds.
 */
using Microsoft.Extensions.Localization;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace PelroLix.Reports;

public class EventsBlock : IComponent
{
    private readonly IStringLocalizer _loc;
    private readonly IReadOnlyList<Event> _events;

    public EventsBlock(IStringLocalizer loc, IEnumerable<Event> events)
    {
        _loc = loc;
        // OrderBy is a stable sort, so events with equal timestamps keep their input order. ToList
        // materializes the result, so the source is enumerated and sorted only once, however often
        // Compose runs.
        _events = events.OrderBy(e => e.Timestamp).ToList();
    }

    public void Compose(IContainer container)
    {
        container.Column(col =>
        {
            col.Spacing(10);

            foreach (var eventData in _events)
            {
                // ShowEntire keeps an event's header and details together, moving the whole block
                // to the next page when it does not fit the remaining space.
                col.Item().ShowEntire().Column(eventCol =>
                {
                    eventCol.Item().Row(row =>
                    {
                        row.Spacing(8);

                        // The time column is a fixed 60 points wide. The details padding of 68
                        // below equals this width plus the row spacing of 8, so details line up
                        // under the event-type text.
                        row.ConstantItem(60).Text(HumanizeTime(eventData.Timestamp)).Style(TextStyles.H3Style);
                        // The origin is appended after a middle dot only when HumanizeOrigin
                        // returns non-null, for example "Started recording · remotely".
                        row.RelativeItem().Text(HumanizeOrigin(eventData.Origin) is { } origin
                                ? $"{HumanizeEventType(eventData)} · {origin}"
                                : HumanizeEventType(eventData)
                            ).Style(TextStyles.H3Style);
                    });

                    if (HasDetails(eventData))
                    {
                        eventCol.Item()
                            .PaddingLeft(68)
                            .PaddingTop(2)
                            .Element(c => ComposeDetails(c, eventData));
                    }
                });
            }
        });
    }

    private void ComposeDetails(IContainer container, Event eventData)
    {
        // Event subclasses without a case here draw nothing inside the padded item that Compose
        // already added for them.
        switch (eventData)
        {
            case RecordingStartedEvent e:
                container.Text(HumanizeRecordingStartedReason(e.Reason));
                break;
            case RecordingStoppedEvent e:
                container.Text(HumanizeRecordingStoppedReason(e.Reason));
                break;
            case OffsetChangedEvent offsetChangedEvent:
                container.Column(c =>
                {
                    foreach (var line in HumanizeOffsetChanges(offsetChangedEvent)) c.Item().Text(line);
                });
                break;
            case ValueProfileChangedEvent valueProfileChangedEvent:
                container.Column(c =>
                {
                    c.Spacing(6);
                    // The old and new profiles are drawn one after the other, each under its own
                    // label, with 6 points between the four items.
                    c.Item().Text(_loc["Old value profile"]);
                    c.Item().Element(cc => ComposeValueProfile(cc, valueProfileChangedEvent.Old));
                    c.Item().Text(_loc["New value profile"]);
                    c.Item().Element(cc => ComposeValueProfile(cc, valueProfileChangedEvent.New));
                });
                break;
            case LevelerSettingsChangedEvent levelerSettingsChangedEvent:
                container.Column(c =>
                {
                    foreach (var line in HumanizeLevelerSettingsChanges(levelerSettingsChangedEvent)) c.Item().Text(line);
                });
                break;
            case UserEvent userEvent:
                container.Text(userEvent.Text);
                break;
            case ExcludedRangesChangedEvent excludedRangesChangedEvent:
                container.Column(c =>
                {
                    foreach (var line in HumanizeExcludedRangeChanges(excludedRangesChangedEvent))
                        c.Item().Text(line);
                });
                break;
        }
    }

    /// <summary>
    /// Each entry from e.Changes() becomes one line. Old null gives "Added", New null gives
    /// "Removed", and both set gives "Changed". When both are null the line is an empty string,
    /// which still becomes an empty text item in ComposeDetails.
    /// </summary>
    private IEnumerable<string> HumanizeExcludedRangeChanges(ExcludedRangesChangedEvent e)
    {
        string RangeSpec(ExcludedRange r)
        {
            // The start shows only the time ("t") when it falls on the event's calendar date,
            // otherwise date and time ("g"). The end shows only the time when it shares the
            // start's date. For a range from 22:00 to 02:00 the next day, the start is time only
            // and the end carries its date.
            var f = r.From.Date == e.Timestamp.Date ? r.From.ToString("t") : r.From.ToString("g");
            var t = r.To.Date == r.From.Date ? r.To.ToString("t") : r.To.ToString("g");
            // The comment is added after a middle dot only when it is not null or whitespace.
            return string.IsNullOrWhiteSpace(r.Comment) ? $"{f} – {t}" : $"{f} – {t} · {r.Comment}";
        }

        // Select is lazy, so the strings are built when ComposeDetails enumerates them.
        return e.Changes().Select(c =>
            c is { Old: null, New: { } added }
                ? _loc["Added: {0}", RangeSpec(added)].Value
                : c is { New: null, Old: { } removed }
                    ? _loc["Removed: {0}",  RangeSpec(removed)].Value
                    : c is { Old: { } oldSpec, New: { } newSpec }
                        ? _loc["Changed: {0} → {1}", RangeSpec(oldSpec), RangeSpec(newSpec)].Value
                        : "");
    }

    /// <summary>
    /// Each value gets an equal-width RelativeItem with 12 points between them, so profiles with
    /// more values produce narrower columns.
    /// </summary>
    private void ComposeValueProfile(IContainer container, ValueProfile valueProfile)
    {
        container.Row(row =>
        {
            row.Spacing(12);
            foreach (var limitValue in valueProfile.Values)
            {
                row.RelativeItem().Element(c => ComposeValueLimits(c, limitValue));
            }
        });
    }

    private void ComposeValueLimits(IContainer container, ValueWithLimit limitValue)
    {
        container.Column(col =>
        {var (timeConstant, weighting, duration) = limitValue.ParseValueSpec();
            col.Item().Text($"{timeConstant} {duration}'").Style(TextStyles.H3Style);

            // The three thresholds are checked independently, so any subset can appear. They are
            // listed in error, warning, notification order, each in its state color.
            if (limitValue.HasLimit)
            {
                if (limitValue.UpperLimit.HasValue)
                    col.Item().Text($"> {limitValue.UpperLimit} dB{weighting}").FontColor(ReportColors.StateError);

                if (limitValue.UpperWarning.HasValue)
                    col.Item().Text($"> {limitValue.UpperWarning} dB{weighting}").FontColor(ReportColors.StateWarning);

                if (limitValue.UpperNotification.HasValue)
                    col.Item().Text($"> {limitValue.UpperNotification} dB{weighting}").FontColor(ReportColors.StateNotification);
            }
            else
            {
                col.Item().Text(_loc["No Limits"]);
            }
        });
    }

    /// <summary>
    /// IsSubclassOf is false when the runtime type is exactly Event, so base events get no details
    /// block. LevelerBypassChangedEvent is excluded because its Bypass flag is already shown in the
    /// header by HumanizeEventType.
    /// </summary>
    private static bool HasDetails(Event eventData)
    {
        return eventData.GetType().IsSubclassOf(typeof(Event)) && eventData is not LevelerBypassChangedEvent;
    }

    private static string HumanizeTime(DateTimeOffset timestamp)
    {
        // Uses the current culture's short time pattern on the timestamp's own offset, with no
        // date part.
        return timestamp.ToString("t");
    }

    private string HumanizeEventType(Event eventData)
    {
        // Dispatch uses the EventType property, not the runtime class. The LevelerBypassChanged
        // case therefore casts, and would throw InvalidCastException if that enum value were
        // carried by another class.
        switch (eventData.EventType)
        {
            case EventType.MeasurementClosed:
                return _loc["Closed measurement"];
            case EventType.MeasurementReopened:
                return _loc["Reopened measurement"];
            case EventType.RecordingStarted:
                return _loc["Started recording"];
            case EventType.RecordingStopped:
                return _loc["Stopped recording"];
            case EventType.OffsetsChanged:
                return _loc["Changed offsets"];
            case EventType.ValueProfileChanged:
                return _loc["Changed value profile"];
            case EventType.UserEvent:
                return _loc["Added notes"];
            case EventType.LevelerSettingsChanged:
                return _loc["Changed leveler settings"];
            case EventType.LevelerBypassChanged:
            {
                var bypassEvent = (LevelerBypassChangedEvent)eventData;
                return bypassEvent.Bypass ? _loc["Leveler bypassed"] : _loc["Leveler bypass disabled"];
            }
            case EventType.MeasurementCreated:
                return _loc["Created measurement"];
            case EventType.MeasurementActivated:
                return _loc["Activated measurement"];
            case EventType.ExcludedRangesChanged:
                return _loc["Changed excluded time ranges"];
            default:
                // Unmapped enum values fall back to a fixed English text that does not pass
                // through the localizer.
                return "Unknown event type";
        }
    }

    private string? HumanizeOrigin(EventOrigin? origin)
    {
        // A null origin makes origin?.Kind null, which reaches the discard arm and returns null,
        // so no suffix is shown. A remote origin names the user only when UserName is set.
        return origin?.Kind switch
        {
            EventOriginKind.Local => _loc["via API"],
            EventOriginKind.Remote => origin.UserName != null
                ? _loc["remotely by {0}", origin.UserName]
                : _loc["remotely"],
            _ => null
        };
    }

    private string HumanizeRecordingStartedReason(RecordingStartedReason reason)
    {
        return reason switch
        {
            RecordingStartedReason.SensorReconnected => _loc["Microphone reconnected"],
            RecordingStartedReason.UserInitiated => _loc["Manually started"],
            RecordingStartedReason.AutonomousModeStarted => _loc["Automatically started as autonomous measurement"],
            _ => "Unknown recording started reason",
        };
    }

    private string HumanizeRecordingStoppedReason(RecordingStoppedReason reason)
    {
        return reason switch
        {
            RecordingStoppedReason.SensorDisconnected => _loc["Microphone disconnected"],
            RecordingStoppedReason.SleepDetected => _loc["Device went into sleep mode"],
            RecordingStoppedReason.UserInitiated => _loc["Manually stopped"],
            _ => "Unknown recording stopped reason",
        };
    }

    private List<string> HumanizeOffsetChanges(OffsetChangedEvent offsetChangedEvent)
    {
        List<string> changes = new();

        // Each weighting is compared separately and only the differing ones are listed, so an
        // event with identical offsets yields no lines. The unit label is passed as a fixed
        // argument, not localized.
        if (offsetChangedEvent.Old.DbA != offsetChangedEvent.New.DbA)
            changes.Add(_loc["{0}: {1} dB → {2} dB", "dbA", offsetChangedEvent.Old.DbA, offsetChangedEvent.New.DbA]);

        if (offsetChangedEvent.Old.DbC != offsetChangedEvent.New.DbC)
            changes.Add(_loc["{0}: {1} dB → {2} dB", "dbC", offsetChangedEvent.Old.DbC, offsetChangedEvent.New.DbC]);

        if (offsetChangedEvent.Old.DbZ != offsetChangedEvent.New.DbZ)
            changes.Add(_loc["{0}: {1} dB → {2} dB", "dbZ", offsetChangedEvent.Old.DbZ, offsetChangedEvent.New.DbZ]);

        return changes;
    }

    private IEnumerable<string> HumanizeLevelerSettingsChanges(LevelerSettingsChangedEvent levelerSettingsChangedEvent)
    {
        List<string> changes = new();

        // Old or New may be null; the ?. operator turns missing settings into null, so they
        // compare unequal to any set value. For example, Old null and New limit 85 renders "Limit
        // dBA:  → 85.0", because a null formatted with F1 interpolates as an empty string.
        if (levelerSettingsChangedEvent.Old?.LimitValueDbA != levelerSettingsChangedEvent.New?.LimitValueDbA)
            changes.Add(_loc["{0}: {1} → {2}", _loc["Limit dBA"], $"{levelerSettingsChangedEvent.Old?.LimitValueDbA:F1}", $"{levelerSettingsChangedEvent.New?.LimitValueDbA:F1}"]);

        if (levelerSettingsChangedEvent.Old?.LimitValueDbC != levelerSettingsChangedEvent.New?.LimitValueDbC)
            changes.Add(_loc["{0}: {1} → {2}", _loc["Limit dBC"], $"{levelerSettingsChangedEvent.Old?.LimitValueDbC:F1}", $"{levelerSettingsChangedEvent.New?.LimitValueDbC:F1}"]);

        if (levelerSettingsChangedEvent.Old?.LimitValueDbZ != levelerSettingsChangedEvent.New?.LimitValueDbZ)
            changes.Add(_loc["{0}: {1} → {2}", _loc["Limit dBZ"], $"{levelerSettingsChangedEvent.Old?.LimitValueDbZ:F1}", $"{levelerSettingsChangedEvent.New?.LimitValueDbZ:F1}"]);

        // This local function appends to the captured changes list. Lines therefore appear in a
        // fixed order: limits, then line offsets, then mode.
        AddLineOffsetIfChanged("dBA", levelerSettingsChangedEvent.Old?.LineOffsetDbA, levelerSettingsChangedEvent.New?.LineOffsetDbA, levelerSettingsChangedEvent.LineOffsetCapturedAtDbA);
        AddLineOffsetIfChanged("dBC", levelerSettingsChangedEvent.Old?.LineOffsetDbC, levelerSettingsChangedEvent.New?.LineOffsetDbC, levelerSettingsChangedEvent.LineOffsetCapturedAtDbC);
        AddLineOffsetIfChanged("dBZ", levelerSettingsChangedEvent.Old?.LineOffsetDbZ, levelerSettingsChangedEvent.New?.LineOffsetDbZ, levelerSettingsChangedEvent.LineOffsetCapturedAtDbZ);

        if (levelerSettingsChangedEvent.Old?.Mode != levelerSettingsChangedEvent.New?.Mode)
            changes.Add(_loc["{0}: {1} → {2}", _loc["Mode"], GetLocalizedMode(levelerSettingsChangedEvent.Old?.Mode) ?? "", GetLocalizedMode(levelerSettingsChangedEvent.New?.Mode) ?? ""]);

        return changes;

        void AddLineOffsetIfChanged(string unit, decimal? oldVal, decimal? newVal, decimal? measuredAt)
        {
            if (oldVal != newVal)
            {
                // When a captured-at value exists it is appended, reusing placeholder {1} so the
                // unit appears twice.
                if (measuredAt.HasValue)
                    changes.Add(_loc["{0} {1}: {2} → {3} (captured at: {4} {1})", _loc["Line offset"], unit, $"{oldVal:F1}", $"{newVal:F1}", $"{measuredAt:F1}"]);
                else
                    changes.Add(_loc["{0} {1}: {2} → {3}", _loc["Line offset"], unit, $"{oldVal:F1}", $"{newVal:F1}"]);
            }
        }

        string? GetLocalizedMode(LevelerModes? mode)
        {
            // A null mode (from missing settings) or an unmapped mode yields an empty string,
            // leaving that side of the arrow blank.
            return mode switch
            {
                LevelerModes.Off => _loc["Off"],
                LevelerModes.PlainPidLeveler => _loc["Plain leveler"],
                LevelerModes.WithPanic => _loc["Leveler with panic"],
                LevelerModes.WithPanicAndAudienceCompensation => _loc["Leveler with panic and audience compensation"],
                _ => ""
            };
        }
    }
}
