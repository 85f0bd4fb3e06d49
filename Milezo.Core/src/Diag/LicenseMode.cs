/*
 * License states full, demo and refuse, with fixed values 0 to 2.
 */
namespace Milezo.Core.Diag;

public enum LicenseMode {
    Full = 0,
    Demo = 1,
    Refuse = 2,
}
