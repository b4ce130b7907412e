namespace DORDEBEXWCS_Communicator
{
    /// <summary>
    /// Reads and writes a device's PLC by address.
    /// </summary>
    public abstract class BaseCommunicator
    {
        public abstract T Read<T>(string address);

        public abstract bool Write<T>(string address, T value);
    }
}
