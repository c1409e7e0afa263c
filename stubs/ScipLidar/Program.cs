// Stand-in SCIP2 scanner (see ScipLidarServer): ScipLidar PORT [X,Y,RADIUS ...], objects in sensor mm.
using System.Globalization;
using LaserTrack.Processing;
using ScipLidar;

var objects = args.Skip(1).Select(arg =>
{
    double[] v = arg.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
    return (new Vec2(v[0], v[1]), v[2]);
}).ToList();
using var server = new ScipLidarServer(args.Length > 0 ? int.Parse(args[0]) : 10940, objects);
Console.WriteLine($"SCIP2 stand-in on 127.0.0.1:{server.Port} with {objects.Count} objects; Ctrl+C stops it.");
var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
done.Wait();
