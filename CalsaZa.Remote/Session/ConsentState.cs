/*
 * Declares the consent states: nothing waiting, prompt pending, session active.
 */
namespace CalsaZa.Remote.Session;

public enum ConsentState { Idle, Pending, Active }
