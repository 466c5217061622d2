using System.ServiceProcess;
namespace Licensing
{
	static class Program
	{
		static void Main()
		{
			ServiceBase.Run(new MercatorRelayService());
		}
	}
}
