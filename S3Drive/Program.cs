using System;
using System.Configuration;
using Bramero.Interfaces;
using MicroKernel;

namespace S3Drive
{
	/// <summary>
	/// Startet den SMB-Server der Konfiguration (microkernel: Bramero.Interface.ISMBPortal) und hält ihn an,
	/// sobald Enter gedrückt wird oder die Eingabe endet.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			var Settings = ConfigurationManager.AppSettings;
			ISMBPortal Portal = (ISMBPortal)ObjectFactory.CreateInstance("Bramero.Interface.ISMBPortal");
			Portal.Start(Settings["ServerName"], ushort.Parse(Settings["BufferSize"]),
				(NetFlag)Enum.Parse(typeof(NetFlag), Settings["NetFlags"]), ushort.Parse(Settings["Threads"]),
				Settings["DomainController"]);
			Console.WriteLine("S3Drive läuft als " + Settings["ServerName"] + ", Ende mit Enter.");
			Console.In.ReadLine();
			Portal.Stop(5000);
		}
	}
}
