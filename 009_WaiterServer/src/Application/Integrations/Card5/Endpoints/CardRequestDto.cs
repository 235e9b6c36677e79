using System;

namespace WaiterServer.Application.Integrations.Card5.Endpoints;

/// <summary>
/// Дто запроса к 5card
/// </summary>
public record CardRequestDto(Object Request);
