namespace MachineService
{
    /// <summary>
    /// Wraps a MAC list so that it is serialized as an object around the list rather than as a
    /// bare JSON array.
    /// </summary>
    public class MacAddress<T>
    {
        public MacAddress(T macAddress)
        {
            this.macAddress = macAddress;
        }

        public T macAddress { get; set; }
    }
}
