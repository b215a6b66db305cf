namespace MIRIVO.Bg.PerformanceControl.Model.Const
{
    public static class MirivoHsaConsts
    {
        /// <summary> The parts that temperature and usage readings are taken for. </summary>
        public enum SystemType
        {
            CPU,
            GPU,
            Memory,
        }
    }
}
