namespace Encore.CoreExceptions
{
    public class EncoreException : System.Exception
    {
        public EncoreException(string message) : base(message) { }
    }
}
