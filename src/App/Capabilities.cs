namespace BelsaTra.App
{
    public class Capabilities
    {
        /// <summary>
        /// The application's name as the engine knows it.
        /// </summary>
        public string SolidApplication
        {
            get { return "BelsaTraBatch"; }
        }
    }
}
