/*
 * Event data that carries nothing beyond EventArgs.
 */
using System;

public class TransferRecoveryEventArgs : EventArgs
{
}
