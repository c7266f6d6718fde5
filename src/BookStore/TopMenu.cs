/*
 * Slides a menu between its on-screen anchored position and one 200 units higher. The menu is
 * activated and drawn last among its siblings before showing, and it is deactivated once hiding
 * completes.
 */
using UnityEngine;
using System;

namespace BookStore
{
	public class TopMenu : MonoBehaviour
	{
		readonly Vector3 hidePosition = new Vector3(0, 200);
		readonly Vector3 showPosition = Vector3.zero;

		public void Show(Action onComplete = null)
		{
			if (!gameObject.activeSelf)
			{
				gameObject.SetActive(true);
			}
			transform.SetAsLastSibling();
			Tween.Move(transform, 0.3f, 0.1f).Anchored.To(showPosition).OnComplete(onComplete).Tags("menu").Start();
		}

		public void Hide(Action onComplete = null)
		{
			Tween.Move(transform, 0.3f, 0f).Anchored.To(hidePosition).OnComplete(() => { 
				gameObject.SetActive(false); 
				if(onComplete != null) onComplete(); 
			}).Tags("menu").Start();
		}
	}
}
