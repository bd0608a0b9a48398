using System.Collections.Generic;

namespace LanviVel.GUI
{
    /// <summary>
    /// The pages of the device notebook (gdConfigNotebook) and which of them each kind of device
    /// shows; the first page of each list is the one shown first.
    /// </summary>
    public static class DeviceNotebook
    {
        public const int ConfigPage = 0;
        public const int FaultReportPage = 1;
        public const int AboutPage = 2;
        public const int PulsePage = 3;
        public const int NetworkPage = 4;
        public const int AdapterUpdatePage = 5;
        public const int MeasurementsPage = 6;
        public const int IVPage = 7;
        public const int GateDriveToolsPage = 8;
        public const int IVNotebookPage = 9;
        public const int CalibrationPage = 10;

        public static readonly List<int> GateDrivePages = new List<int> { ConfigPage, FaultReportPage, MeasurementsPage, GateDriveToolsPage, AboutPage };
        public static readonly List<int> BootloaderPages = new List<int> { GateDriveToolsPage, AboutPage };
        public static readonly List<int> AdapterPages = new List<int> { AboutPage, PulsePage, NetworkPage, AdapterUpdatePage };
        public static readonly List<int> AdapterGatewayPages = new List<int> { AboutPage, NetworkPage, AdapterUpdatePage };
        public static readonly List<int> EvalBoardPages = new List<int> { IVPage, IVNotebookPage, CalibrationPage, AboutPage };
    }
}
