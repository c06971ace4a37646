/*
 * Holds one pairing invitation: a random eight-digit code that lasts up to two minutes, allows
 * five attempts and ends exactly once through Finish. TryAttempt counts an attempt and
 * FailedAttempt resolves it. A successful peer then goes through TryClaim and TryBeginCommit,
 * after which expiry no longer ends the invitation. One lock guards all state, and Completion
 * yields the outcome.
 */
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
namespace Sysatia.Core;

public sealed record PairingOutcome(bool Complete,string Message,KnownComputer? Computer=null,bool LocalSaved=false);

/// <summary>A short-lived pairing invitation with a one-time eight-digit code and a limited number of attempts.</summary>
public sealed class PairingInvitation:IDisposable
{
 /// <summary>
 /// attempts counts attempts ever started, capped at five, and pendingAttempts counts those not yet
 /// reported as failed. disposed is set by Finish, not by Dispose.
 /// </summary>
 readonly byte[] code;int attempts,pendingAttempts;bool claimed,committing,disposed;
 readonly object gate=new();
 readonly CancellationTokenSource lifetime=new();
 readonly TaskCompletionSource<PairingOutcome> completion=new(TaskCreationOptions.RunContinuationsAsynchronously);
 internal string Id{get;}=PairingProtocol.RandomHex(16);
 public DateTimeOffset ExpiresAt{get;}
 public Task<PairingOutcome> Completion=>completion.Task;
 internal CancellationToken Cancellation=>lifetime.Token;
 public string Code{get{lock(gate)return disposed?"":System.Text.Encoding.ASCII.GetString(code);}}
 public int AttemptsRemaining{get{lock(gate)return Math.Max(0,5-attempts);}}
 public bool IsCommitting{get{lock(gate)return committing&&!disposed;}}
 internal bool CanAttempt{get{lock(gate)return !disposed&&!claimed&&!lifetime.IsCancellationRequested&&attempts<5;}}
 internal PairingInvitation(TimeSpan duration)
 {
  if(duration<=TimeSpan.Zero||duration>TimeSpan.FromMinutes(2))throw new ArgumentOutOfRangeException(nameof(duration));
  // The code is uniform over 0 to 99,999,999 and zero-padded, so 42 becomes 00000042.
  code=Encoding.ASCII.GetBytes(RandomNumberGenerator.GetInt32(100_000_000).ToString("D8",System.Globalization.CultureInfo.InvariantCulture));ExpiresAt=DateTimeOffset.UtcNow+duration;
  lifetime.CancelAfter(duration);lifetime.Token.Register(CancelBeforeCommit);}
 internal bool TryAttempt() {lock(gate){if(disposed||claimed||lifetime.IsCancellationRequested||attempts>=5)return false;attempts++;pendingAttempts++;return true;}}
 internal byte[] CopyCode() {lock(gate){if(disposed||claimed||lifetime.IsCancellationRequested)throw new AuthenticationException();return (byte[])code.Clone();}}
 internal bool TryClaim() {lock(gate){if(disposed||claimed||lifetime.IsCancellationRequested)return false;claimed=true;return true;}}
 internal bool TryBeginCommit() {lock(gate){if(disposed||!claimed||committing||lifetime.IsCancellationRequested)return false;committing=true;return true;}}
 /// <summary>
 /// After committing has begun, expiry or Dispose no longer finishes the invitation.
 /// </summary>
 void CancelBeforeCommit(){lock(gate)if(!committing)Finish(new(false,"L'invitation a expiré ou a été annulée."));}
 /// <summary>
 /// With all five attempts used, only the last outstanding failure finishes the invitation: with
 /// two pending, the first failure leaves one and the second ends it.
 /// </summary>
 internal void FailedAttempt(){lock(gate){pendingAttempts--;if(!claimed&&attempts>=5&&pendingAttempts==0)Finish(new(false,"Trop de tentatives. Créez une nouvelle invitation sur ce PC."));}}
 internal void Finish(PairingOutcome outcome){lock(gate){if(disposed)return;disposed=true;System.Security.Cryptography.CryptographicOperations.ZeroMemory(code);completion.TrySetResult(outcome);}}
 /// <summary>
 /// Dispose only cancels the lifetime token, which runs CancelBeforeCommit through its
 /// registration.
 /// </summary>
 public void Dispose()=>lifetime.Cancel();
}
