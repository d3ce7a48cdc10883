global using System;
global using System.Linq;
global using System.Diagnostics;
global using System.Collections.Generic;
global using DalveLio.Core;
global using DalveLio.Core.Models;
