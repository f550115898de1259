namespace SampleExtension
{
    /// <summary>
    /// The sample extension's only type.
    /// </summary>
    public class Greeting
    {
        public string Text
        {
            get { return "Hello from a Melreza WebStore extension"; }
        }
    }
}
