namespace App {
  /// <summary>
  /// Body of the checkout request: the user's consent to a recurring charge.
  /// </summary>
  public sealed class RecurringConsent<T> {
    public T recurring;
    public RecurringConsent(T recurring) { this.recurring = recurring; }
  }

  /// <summary>
  /// Body of the payment-share request: a fresh id for each time the dialog opens.
  /// </summary>
  public sealed class RequestIdentifier<T> {
    public T request_id;
    public RequestIdentifier(T requestId) { request_id = requestId; }
  }

  /// <summary>
  /// Body of a request that carries no data: an empty JSON object.
  /// </summary>
  public sealed class EmptyPayload {
  }
}
