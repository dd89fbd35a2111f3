using Soltelin.Common.Generate;

// Generates and publishes the site described by sources.json in the folder given (default: ./sample).
var root = Path.GetFullPath(args.Length > 0 ? args[0] : "sample");
Directory.CreateDirectory(Path.Combine(root, "out"));
Directory.SetCurrentDirectory(root);
await new GenerationHandler(new GenerationOptions { Root = root }).Generate();
