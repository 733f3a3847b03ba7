/*
 * Fluidics contracts. ISelectionValve moves between numbered positions, ISyringePump homes,
 * switches its valve, aspirates and dispenses by volume and rate, and ISyringePumpEngineer adds
 * direct plunger position and speed setting.
 */
namespace BelteVik.Control.Interface
{
    public interface ISelectionValve
    {
        void Home();
        void GotoPosition(int pos);
        void GotoPosition(int pos, bool reverseOrder);
        int GetPosition();
        void SetNumPositions(int n);
        string GetFirmwareVersion();
        int MaxPositions { get; }
    }

    public interface ISyringePump
    {
        void Init();
        void Home();
        void DisConnect();
        void SwitchValve(int position);
        /// <summary>
        /// Dispense and Aspirate each exist both with and without the optional bool, so
        /// implementers must supply both. A call with only volume and rate binds to the overload
        /// without the optional parameter.
        /// </summary>
        void Dispense(double volume, double rate, bool fromByPass = false);
        void Dispense(double volume, double rate);
        void Dispense(double rate);
        void Aspirate(double volume, double rate, bool fromBypass = false);
        void Aspirate(double volume, double rate);
        int GetPlungerPos();
        bool IsBusy();
        void Abort();
        string GetFirmwareVersion();
        int PumpVolume { get; }
        int MaxSpeed { get; }
        int MaxStep { get; }
    }

    public interface ISyringePumpEngineer : ISyringePump
    {
        void SetPlungerPos(int newPos);
        void SetSyringeSpeed(double Ul_Sec);
    }
}
