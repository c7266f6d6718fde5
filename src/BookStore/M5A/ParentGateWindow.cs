using System;

namespace BookStore.M5A
{
	/// <summary>
	/// Asks a multiplication that a young child cannot answer, and reports whether the answer was
	/// right.
	/// </summary>
	public class ParentGateWindow : WindowBase
	{
		static readonly System.Random random = new System.Random();
		int rightAnswer;
		Action<bool> onComplete;

		public void Show(Action<bool> onComplete)
		{
			int a = random.Next(3, 10);
			int b = random.Next(3, 10);
			rightAnswer = a * b;
			this.onComplete = onComplete;
			Show();
			text.text = a + " x " + b + " = ?";
		}

		public void Answer(int answer)
		{
			Hide();
			Action<bool> callback = onComplete;
			onComplete = null;
			if (callback != null)
				callback(answer == rightAnswer);
		}
	}
}
