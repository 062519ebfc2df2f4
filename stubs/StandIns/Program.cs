// Starts the stand-ins for the MongoDB server and www.allocine.fr, and runs until stopped.
new StandIns.MongoStandIn().Start();
new StandIns.AllocineStandIn(Path.Combine(AppContext.BaseDirectory, "allocine")).Start();
Console.WriteLine("MongoDB stand-in on 127.0.0.1:27017, www.allocine.fr stand-in on 127.0.0.1:8080");
Thread.Sleep(Timeout.Infinite);
