/*
 * Declares the consent states: nothing waiting, prompt pending, session active.
 */
using System.Threading.Channels;
using CalsaZa.Dispatcher;
using CalsaZa.Remote.Signaling;

namespace CalsaZa.Remote.Session;

public enum ConsentState { Idle, Pending, Active }
