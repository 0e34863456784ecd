/*
 * Connection types carry explicit values 0, 10 and 20, while link states number from zero.
 */
namespace TorvaVia.Core.LevelerDevice;

public enum LevelerConnectionType { SenseApi = 0, L1Usb = 10, L1Network = 20 }

public enum LevelerLinkState {
    Inactive, NoDevice, Connecting, Active,
    ControlledElsewhere, Unauthorized, CertificateMismatch, Unreachable, Error,
}
