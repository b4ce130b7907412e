// Stand-in for the PLCs of the RGVs and the safety door, which are devices that are not here.
// Every address's value is kept in one JSON file (path from the setting "PlcMemoryFile"): the
// file is read again on each Read and written on each Write, so a person can set a value, such
// as a fault code, while the service runs. An address never written reads as 0.
using System.Text.Json;
using DORDEBEXWCS_Communicator;

namespace Stubs
{
    public class SimulatedPlc : BaseCommunicator
    {
        private static readonly object FileLock = new object();
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };
        private readonly string _path;

        public SimulatedPlc(string path)
        {
            _path = path;
        }

        public override T Read<T>(string address)
        {
            lock (FileLock)
            {
                return Load().TryGetValue(address, out long value) ? (T)Convert.ChangeType(value, typeof(T)) : default;
            }
        }

        public override bool Write<T>(string address, T value)
        {
            lock (FileLock)
            {
                Dictionary<string, long> memory = Load();
                memory[address] = Convert.ToInt64(value);
                File.WriteAllText(_path, JsonSerializer.Serialize(memory, JsonOptions));
                return true;
            }
        }

        private Dictionary<string, long> Load()
        {
            return File.Exists(_path) ? JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(_path)) : new Dictionary<string, long>();
        }
    }
}
