namespace WorkShop_Services
{
    // A pair of values serialized together, e.g. a deleted document's master and detail rows in the Log.
    public class SerDe_Data<T1, T2>
    {
        public T1 Data1 { get; set; }
        public T2 Data2 { get; set; }

        /// <summary>
        /// Both values are stored as given, with no null check.
        /// </summary>
        public SerDe_Data(T1 data1, T2 data2)
        {
            Data1 = data1;
            Data2 = data2;
        }
    }
}
