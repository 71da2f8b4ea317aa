using System.ServiceProcess;

namespace SpeedTestSvc
{
	static class Program
	{
		/// <summary>
		/// Punto de entrada principal para la aplicación.
		/// </summary>
		static void Main()
		{
			ServiceBase[] ServicesToRun;
			ServicesToRun = new ServiceBase[] 
			{ 
				new SpeedTestSvc() 
			};
			ServiceBase.Run(ServicesToRun);
		}
	}
}
