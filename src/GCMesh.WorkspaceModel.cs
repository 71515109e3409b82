/// <summary>
/// Lists the workspace pages, from overview through devices to security and account.
/// </summary>
internal enum WorkspacePage { Overview, Devices, Displays, Input, Startup, Security, Account }
