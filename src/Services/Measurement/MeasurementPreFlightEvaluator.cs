/*
 * Builds lists of preflight issues for a measurement from snapshots of UI and device state.
 * EvaluateInitial works before devices open: it checks I/O selection on either the ASIO or the
 * WASAPI path, then sample rate, a ref/mic channel clash, and level or meter readiness.
 * EvaluateAfterDeviceOpen rechecks channels once the capture channel count is known, and only for
 * sweeps with an external reference. Each check appends a Block or Warning issue without returning
 * early, so one result lists every problem found. Callers read the severities through
 * MeasurementPreFlightResult.
 */
using MineLix.Services.Audio;

namespace MineLix.Services.Measurement;

public static class MeasurementPreFlightEvaluator
{
    public static MeasurementPreFlightResult EvaluateInitial(MeasurementPreFlightSnapshot s)
    {
        var list = new List<MeasurementPreFlightIssue>();

        // Any IoKind other than AsioPro takes the WASAPI path.
        if (s.IoKind == MeasurementPreflightIoKind.AsioPro)
        {
            AppendAsioSelectionIssues(s, list);
        }
        else
        {
            AppendWasapiSelectionIssues(s, list);
        }

        // A rate of zero or less counts as unspecified and gives no warning. For example, 22050
        // warns and 44100 does not.
        if (s.RequestedSampleRateHz > 0 && s.RequestedSampleRateHz < 44100)
        {
            list.Add(Warn(
                "sr.low_requested",
                $"Sample rate yêu cầu thấp (~{s.RequestedSampleRateHz:0} Hz) — dải treble trên đồ thị có thể bị hạn chế so với 48 kHz."));
        }

        // Compares the UI channel indices before any device opens. EvaluateAfterDeviceOpen repeats
        // this check with the opened indices.
        if (s.IsSweepSignalType && s.IsExternalReference && s.RefChannelIndexUi == s.MicChannelIndexUi)
        {
            list.Add(Block("ref.same_as_mic",
                "Ref ngoài và mic đang trùng kênh — chọn Input 1 cho ref loopback và Input 2 cho mic (hoặc ngược lại)."));
        }

        if (s.MeterHasFiniteSpl)
        {
            // A linear peak of 0.98 is about -0.18 dBFS. This is checked only when the SPL meter
            // is finite; otherwise a warning appears only if the channel meters do not show
            // readiness.
            if (s.LastPeakAbsLinear >= 0.98)
            {
                list.Add(Warn("level.clip_risk",
                    "Đỉnh tín hiệu gần full scale (≥0,98) — giảm gain để tránh clipping khi đo."));
            }
        }
        else if (!s.LiveChannelMetersIndicateReadiness)
        {
            list.Add(Warn("meter.no_live",
                "Chưa có meter SPL live — bật RTA/monitor hoặc phát tone để xem mức SPL; đèn REF/MIC vẫn có thể OK theo dBFS."));
        }

        return new MeasurementPreFlightResult { Issues = list };
    }

    public static MeasurementPreFlightResult EvaluateAfterDeviceOpen(MeasurementPreFlightDeviceSnapshot s)
    {
        var list = new List<MeasurementPreFlightIssue>();

        // A non-sweep or internal-reference measurement yields an empty list.
        if (!s.IsSweep || !s.IsExternalReference)
        {
            return new MeasurementPreFlightResult { Issues = list };
        }

        // Because of the else-if, the same-channel check runs only when at least two channels are
        // captured.
        if (s.CaptureChannels < 2)
        {
            list.Add(Block(
                "ref.need_stereo_capture",
                "Tham chiếu ngoài cần interface thu ít nhất 2 kênh (loopback + mic) — hoặc dùng Internal ref."));
        }
        else if (s.RefChannelIndex == s.MicChannelIndex)
        {
            list.Add(Block(
                "ref.same_channel_opened",
                "Ref và mic không được trùng kênh — chọn hai đầu vào khác nhau."));
        }

        return new MeasurementPreFlightResult { Issues = list };
    }

    private static void AppendWasapiSelectionIssues(
        MeasurementPreFlightSnapshot s,
        List<MeasurementPreFlightIssue> list)
    {
        // These checks are independent, so an empty list and an invalid selection can both be
        // reported.
        if (s.MicDeviceListCount == 0)
        {
            list.Add(Block("io.no_input_devices",
                "Không có thiết bị input trong danh sách — kiểm tra microphone / soundcard."));
        }

        if (s.OutputDeviceListCount == 0)
        {
            list.Add(Block("io.no_output_devices",
                "Không có thiết bị output trong danh sách — kiểm tra loa / interface."));
        }

        if (!s.MicSelectionInList)
        {
            list.Add(Block("io.mic_not_in_list",
                "Input đã chọn không còn hợp lệ — chọn lại microphone trong Audio I/O."));
        }

        if (!s.OutputSelectionInList)
        {
            list.Add(Block("io.output_not_in_list",
                "Output đã chọn không còn hợp lệ — chọn lại thiết bị phát."));
        }
    }

    private static void AppendAsioSelectionIssues(
        MeasurementPreFlightSnapshot s,
        List<MeasurementPreFlightIssue> list)
    {
        if (s.AsioDriverListCount == 0)
        {
            list.Add(Block("io.asio_no_drivers",
                "Không có ASIO driver trong danh sách — cài driver ASIO của soundcard."));
        }

        if (!s.AsioDriverSelectionValid)
        {
            list.Add(Block("io.asio_driver_not_selected",
                "Chưa chọn ASIO driver hợp lệ — mở I/O Config và chọn driver ASIO."));
        }

        // Checked only when the driver selection is valid, so an invalid driver does not also
        // report unresolved endpoints.
        if (s.AsioDriverSelectionValid && !s.AsioDuplexEndpointsResolved)
        {
            list.Add(Block("io.asio_endpoints_unresolved",
                "ASIO driver đã chọn nhưng endpoint in/out chưa khớp — chọn lại driver hoặc Apply Routing."));
        }
    }

    private static MeasurementPreFlightIssue Block(string code, string message) =>
        new()
        {
            Severity = MeasurementPreFlightSeverity.Block,
            Code = code,
            Message = message
        };

    private static MeasurementPreFlightIssue Warn(string code, string message) =>
        new()
        {
            Severity = MeasurementPreFlightSeverity.Warning,
            Code = code,
            Message = message
        };
}
