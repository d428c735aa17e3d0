// Stand-in for the search server (an Elasticsearch 7.17 node), for running the library and its tests here.
// Start: dotnet run --project stubs/ElasticsearchStub -- --urls http://127.0.0.1:9200 [--ELASTIC_PASSWORD pw] [--security false]
await ElasticsearchStub.StubServer.Build(args).RunAsync();
