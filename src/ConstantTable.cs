namespace TorvaRen
{
	/// <summary>
	/// Fixed values the program works with, looked up by index
	/// </summary>
	public static class ConstantTable
	{
		private static readonly double[] doubleConstants =
		{
			1,	// 0: age in days a ChassisCheck report in TargetDir must pass before it is moved
		};

		public static double GetDoubleConstant(int index)
		{
			return doubleConstants[index];
		}
	}
}
