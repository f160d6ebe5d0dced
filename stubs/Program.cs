// 替身服务入口：dotnet run --project stubs -- --urls http://127.0.0.1:5080
VideoToText.Stubs.StubServer.Build(args).Run();
