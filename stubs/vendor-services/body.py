"""Shared by the vendor-services stand-in modules: the JSON object a request body holds."""
import json


def json_object(body):
    """The body's JSON object, or None when the body is not one."""
    try:
        data = json.loads(body or b"{}")
    except ValueError:
        return None
    return data if isinstance(data, dict) else None
