using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;

// Information about this assembly is defined by the following attributes. 
// Change them to the values specific to your project.
[assembly: AssemblyVersion("6.0.9.0")]
[assembly: AssemblyFileVersion("6.0.9.0")]

[assembly: AssemblyTitle("SyleRa")]
[assembly: AssemblyDescription("Средства связи SyleRa")]
[assembly: AssemblyConfiguration("Release")]
[assembly: AssemblyCompany("SelbeLio")]
[assembly: AssemblyProduct("Средства связи SyleRa")]
[assembly: AssemblyCopyright("59.000 4779 (AVC,AIC,AID,AIN,AKT): Copyright (C) SELBELIO 1997-2018")]
[assembly: AssemblyTrademark("SELBELIO, SyleRa®")]
[assembly: AssemblyCulture("")]
[assembly: ComVisible(false)]
[assembly: CLSCompliant(false)]   // Explicitly state that CLS Compliance is not required
