namespace Telvora.Softphone.DAL
{
    /// <summary>
    /// Server parameters from the API.
    /// </summary>
    public class TelvoraServerParam
    {
        public NumberingPlan np { get; set; } = new NumberingPlan();
    }

    /// <summary>
    /// Service codes dialled or sent as tones.
    /// </summary>
    public class NumberingPlan
    {
        public string Login { get; set; }
        public string Hold { get; set; }
        public string HRetrieve { get; set; }
    }
}
