// Stand-in for the phone platform: runs the real app headless, with a text screen and typed commands.
MauiHost.Platform.Install(Path.Combine(AppContext.BaseDirectory, "data"));
