namespace SLSUSBNET
{
    public static class SLSUSBInterface
    {
        /// <summary>
        /// True when a status returned by an SLS call is SLS_OK.
        /// </summary>
        public static bool SLS_SUCCESS(int status)
        {
            return status == (int)SLSNETAPI.Device_State.SLS_OK;
        }
    }
}
