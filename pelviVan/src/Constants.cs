namespace pelviVan
{
    public static class Constants
    {
        public const string vendor = "TelsaRo";
        public const string appName = "TelsaRo CALTANORTech Iris Management Tool";

        public const string appVersion = "1.0.0.0";

        public const string apiVersion = "1.0.0.0";
        
        public const string modality = "TwoIris";
        public const string deviceMake = "CALTANORTech";
        public const string deviceModel = "BMT-20";

        /* Enumeration value for requests */
        public const int Request = 0;

        /* Enumeration value for responses */
        public const int Response = 1;

        /// <summary>
        /// GetSample and GetFrame reuse the values 0 and 1 already taken by Request and Response.
        /// All four are plain ints, so the compiler cannot catch one set being passed where the
        /// other is meant.
        /// </summary>
        public const int GetSample = 0;

        public const int GetFrame = 1;

        /* Enumeration value for response status that indicate success */
        public const int Success = 1;

        /* Enumeration value for response status that indicate failure */
        public const int Failure = 2;
    }
}
